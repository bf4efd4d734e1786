/*
 * Declares the storage the add-in uses per document: pins and their count, notes, document and
 * user records, and an event trail read back as XML. Documents and pins are named by Guid, users
 * by string id.
 */
namespace Telbeno.Zalsatia.Common
{
  using System;
  using System.Collections.ObjectModel;

  /// <summary>Stores the user's pins, notes, documents and event trail.</summary>
  public interface IUserStorageAreaProvider
  {
    event EventHandler<PinAddedEventArgs> ItemPinned;

    int GetPinCount(Guid docId, string userId);

    Collection<PinnedItem> GetPinnedItems(Guid docId, string userId, bool shepSignalChangeRequired = false);

    Collection<PinnedItem> GetPinnedItems(Guid docId, string userId, Collection<PinnedItem> existingPins, bool shepSignalChangeRequired = false);

    bool DeleteEventsInBatch(Collection<string> eventsCollection);

    bool PinItem(PinnedItem item);

    bool UnpinAll(Guid docId, string userId);

    bool UnpinItem(PinnedItem item);

    bool AddUpdateNote(Guid pinId, string note, OfficeAppType appType);

    string GetNote(Guid pinId);

    int AddUpdateDocument(Guid documentId, string documentName, OfficeAppType documentType);

    int AddUpdateUser(string userId);

    /// <summary>
    /// Program.Main does not wait on this call. It polls GetEventXml until every event it passed
    /// appears.
    /// </summary>
    bool InsertEventsAsync(Collection<ZalsatiaEvent> eventMap, Guid documentId);

    int DeleteEvent(Guid eventId);

    int DeleteEvents(Guid documentId);

    int UpdateEvent(Guid eventId, ZalsatiaEventArguments arguments);

    /// <summary>
    /// Program.Main passes the same Guid as both arguments.
    /// </summary>
    string GetEventXml(Guid documentId, Guid docId);

    string GetActiveEventXml(Guid documentId);

    int DeleteUserEvents();

    string GetPinEventTrailXml(Guid pinId, Guid documentId);

    string GetInitEvent(Guid documentId);
  }
}
