// Stand-in for the user storage WCF service: keeps users, documents, pins, notes and events in memory.
namespace Telbeno.Zalsatia.StandIn
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.ServiceModel;
  using Telbeno.Zalsatia.UserStorageReference.UserStorageServiceReference;

  /// <summary>The server side of the user storage contract: the client's operations, all synchronous.</summary>
  [ServiceContract(Name = "IUserStorageService", Namespace = UserStorageNamespace.Value)]
  public interface IUserStorageServer
  {
    [OperationContract] int GetPinCountForAZalsatiaDocument(bool isLocal, string userId, string documentId);
    [OperationContract] List<ZalsatiaPinnedItem> GetAllPinnedItemsForAZalsatiaDocument(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder);
    [OperationContract] int PinItemForUserDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem, ZalsatiaUser user, ZalsatiaDocument document);
    [OperationContract] int UnpinItemForAZalsatiaDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem);
    [OperationContract] int UnpinAllForAZalsatiaDocument(bool isLocal, string userId, string documentId);
    [OperationContract] int AddZalsatiaNoteForPinnedItem(bool isLocal, string userId, ZalsatiaNote note);
    [OperationContract] int DeleteZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId);
    [OperationContract] ZalsatiaNote GetZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId);
    [OperationContract] int TouchZalsatiaDocumentOrEmail(bool isLocal, string userId, string documentId, ZalsatiaUser user, ZalsatiaDocument document);
    [OperationContract] int AddZalsatiaUser(bool isLocal, string userId, ZalsatiaUser user);
    [OperationContract] int InsertEvents(bool isLocal, string userId, string documentId, List<ZalsatiaEvent> events);
    [OperationContract] int UpdateEvent(bool isLocal, string userId, ZalsatiaEvent zalsatiaEvent);
    [OperationContract] int DeleteEvent(bool isLocal, string userId, string eventId);
    [OperationContract] int DeleteEvents(bool isLocal, string userId, List<string> eventIds);
    [OperationContract] int DeleteAllEventsForDocument(bool isLocal, string userId, string documentId);
    [OperationContract] int DeleteAllEventsForUser(bool isLocal, string userId);
    [OperationContract] List<ZalsatiaEvent> GetEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder);
    [OperationContract] List<ZalsatiaEvent> GetActiveEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder);
    [OperationContract] string GetInitEventForZalsatiaDocument(bool isLocal, string userId, string documentId);
  }

  /// <summary>
  /// Keeps each user's data in memory, user ids compared without case. Operations answer 0 for
  /// success and 1 when nothing matched what they name.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
  public class UserStorageService : IUserStorageServer
  {
    #region Private Members
    /// <summary>What one user has stored.</summary>
    private class UserStore
    {
      public ZalsatiaUser User;
      public readonly Dictionary<string, ZalsatiaDocument> Documents = new Dictionary<string, ZalsatiaDocument>();
      public readonly List<ZalsatiaPinnedItem> Pins = new List<ZalsatiaPinnedItem>();
      public readonly Dictionary<string, ZalsatiaNote> Notes = new Dictionary<string, ZalsatiaNote>();
      public readonly List<ZalsatiaEvent> Events = new List<ZalsatiaEvent>();
    }

    private readonly Dictionary<string, UserStore> m_users = new Dictionary<string, UserStore>(StringComparer.OrdinalIgnoreCase);
    #endregion

    #region Pins
    public int GetPinCountForAZalsatiaDocument(bool isLocal, string userId, string documentId)
    {
      return Store(userId).Pins.Count(pin => pin.PinDocument == documentId);
    }

    public List<ZalsatiaPinnedItem> GetAllPinnedItemsForAZalsatiaDocument(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder)
    {
      UserStore store = Store(userId);
      List<ZalsatiaPinnedItem> pins = store.Pins.Where(pin => pin.PinDocument == documentId).ToList();
      totalCount = pins.Count;
      List<ZalsatiaPinnedItem> page = Page(pins, pageSize, pageNumber);
      foreach (ZalsatiaPinnedItem pin in page)
      {
        ZalsatiaNote note;
        pin.PinNotePreview = store.Notes.TryGetValue(pin.PinID, out note) ? note.NoteBody : string.Empty;
      }
      return page;
    }

    public int PinItemForUserDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem, ZalsatiaUser user, ZalsatiaDocument document)
    {
      UserStore store = Store(userId);
      store.User = user;
      store.Documents[document.DocumentID] = document;
      store.Pins.RemoveAll(pin => pin.PinID == pinnedItem.PinID);
      store.Pins.Add(pinnedItem);
      return 0;
    }

    public int UnpinItemForAZalsatiaDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem)
    {
      return Store(userId).Pins.RemoveAll(pin => pin.PinID == pinnedItem.PinID) > 0 ? 0 : 1;
    }

    public int UnpinAllForAZalsatiaDocument(bool isLocal, string userId, string documentId)
    {
      return Store(userId).Pins.RemoveAll(pin => pin.PinDocument == documentId) > 0 ? 0 : 1;
    }
    #endregion

    #region Notes
    public int AddZalsatiaNoteForPinnedItem(bool isLocal, string userId, ZalsatiaNote note)
    {
      Store(userId).Notes[note.PinID] = note;
      return 0;
    }

    public int DeleteZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId)
    {
      return Store(userId).Notes.Remove(pinId) ? 0 : 1;
    }

    public ZalsatiaNote GetZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId)
    {
      ZalsatiaNote note;
      return Store(userId).Notes.TryGetValue(pinId, out note) ? note : null;
    }
    #endregion

    #region Documents and users
    public int TouchZalsatiaDocumentOrEmail(bool isLocal, string userId, string documentId, ZalsatiaUser user, ZalsatiaDocument document)
    {
      UserStore store = Store(userId);
      store.User = user;
      store.Documents[documentId] = document;
      Program.Log("TouchZalsatiaDocumentOrEmail {0} {1} {2} {3}", userId, documentId, document.DocumentType, document.Title);
      return 0;
    }

    public int AddZalsatiaUser(bool isLocal, string userId, ZalsatiaUser user)
    {
      Store(userId).User = user;
      Program.Log("AddZalsatiaUser {0} {1}", userId, user.UserName);
      return 0;
    }
    #endregion

    #region Events
    public int InsertEvents(bool isLocal, string userId, string documentId, List<ZalsatiaEvent> events)
    {
      UserStore store = Store(userId);
      foreach (ZalsatiaEvent zalsatiaEvent in events)
      {
        zalsatiaEvent.EventDocument = documentId;
        store.Events.Add(WithSignalId(zalsatiaEvent));
      }
      return events.Count;
    }

    public int UpdateEvent(bool isLocal, string userId, ZalsatiaEvent zalsatiaEvent)
    {
      ZalsatiaEvent stored = Store(userId).Events.Find(candidate => candidate.EventID == zalsatiaEvent.EventID);
      if (stored == null)
      {
        return 1;
      }
      // The client sends what changed; a member it leaves null keeps its stored value.
      foreach (PropertyInfo member in typeof(ZalsatiaEvent).GetProperties())
      {
        object value = member.GetValue(zalsatiaEvent);
        if (value != null)
        {
          member.SetValue(stored, value);
        }
      }
      WithSignalId(stored);
      return 0;
    }

    public int DeleteEvent(bool isLocal, string userId, string eventId)
    {
      return Store(userId).Events.RemoveAll(stored => stored.EventID == eventId) > 0 ? 0 : 1;
    }

    public int DeleteEvents(bool isLocal, string userId, List<string> eventIds)
    {
      Store(userId).Events.RemoveAll(stored => eventIds.Contains(stored.EventID));
      return 0;
    }

    public int DeleteAllEventsForDocument(bool isLocal, string userId, string documentId)
    {
      Store(userId).Events.RemoveAll(stored => stored.EventDocument == documentId);
      return 0;
    }

    public int DeleteAllEventsForUser(bool isLocal, string userId)
    {
      Store(userId).Events.Clear();
      return 0;
    }

    public List<ZalsatiaEvent> GetEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder)
    {
      List<ZalsatiaEvent> events = Store(userId).Events.Where(stored => stored.EventDocument == documentId).ToList();
      totalCount = events.Count;
      return Page(events, pageSize, pageNumber);
    }

    public List<ZalsatiaEvent> GetActiveEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder)
    {
      List<ZalsatiaEvent> events = Store(userId).Events.Where(stored => stored.EventDocument == documentId && !stored.IsDeleted).ToList();
      totalCount = events.Count;
      return Page(events, pageSize, pageNumber);
    }

    public string GetInitEventForZalsatiaDocument(bool isLocal, string userId, string documentId)
    {
      ZalsatiaEvent init = Store(userId).Events.FirstOrDefault(stored => stored.EventDocument == documentId && stored.EventAction == "Init");
      return init == null ? string.Empty : init.EventID;
    }
    #endregion

    #region Private Methods
    private UserStore Store(string userId)
    {
      UserStore store;
      if (!m_users.TryGetValue(userId, out store))
      {
        store = new UserStore();
        m_users.Add(userId, store);
      }
      return store;
    }

    private static List<T> Page<T>(List<T> items, int pageSize, int pageNumber)
    {
      return items.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
    }

    /// <summary>Fills EventSignalID from the stored signal; a signal that is not a number is stored as 0.</summary>
    private static ZalsatiaEvent WithSignalId(ZalsatiaEvent zalsatiaEvent)
    {
      int signal;
      zalsatiaEvent.EventSignalID = int.TryParse(zalsatiaEvent.EventSignal, out signal) ? signal.ToString() : "0";
      return zalsatiaEvent;
    }
    #endregion
  }
}
