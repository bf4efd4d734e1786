/*
 * Defines both ends of the user storage exchange: data contracts for pins, users, documents, notes
 * and events, the service contract, and a client proxy. The proxy adds no logic of its own and
 * forwards every call to its WCF channel. Results, ref counts and faults therefore come straight
 * from the service. Every operation takes an isLocal flag and the user id first. All types share
 * one XML namespace constant, which the other side must use too.
 */
namespace Telbeno.Zalsatia.UserStorageReference.UserStorageServiceReference
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  using System.ServiceModel;

  #region Data Contracts
  /// <summary>A pin as the user storage service keeps it.</summary>
  [DataContract(Namespace = UserStorageNamespace.Value)]
  public class ZalsatiaPinnedItem
  {
    /// <summary>
    /// Ids here travel as strings rather than Guids, so their format is whatever the sender wrote.
    /// </summary>
    [DataMember] public string PinID { get; set; }
    [DataMember] public string PinDocument { get; set; }
    [DataMember] public string PinUser { get; set; }
    [DataMember] public string Title { get; set; }
    [DataMember] public string Description { get; set; }
    [DataMember] public string Operation { get; set; }
    [DataMember] public DateTime PinDateTime { get; set; }
    [DataMember] public string RawText { get; set; }
    [DataMember] public string SearchText { get; set; }
    /// <summary>
    /// URL is a Uri while DeliveryURL and EmbedURL are strings, so only this member must hold text
    /// that Uri accepts when it is read.
    /// </summary>
    [DataMember] public Uri URL { get; set; }
    [DataMember] public string DeliveryURL { get; set; }
    [DataMember] public string EmbedURL { get; set; }
    [DataMember] public string PinTrail { get; set; }
    [DataMember] public string PinEvent { get; set; }
    [DataMember] public string PinSignal { get; set; }
    [DataMember] public string PinCitation { get; set; }
    [DataMember] public string PinCitationCaption { get; set; }
    [DataMember] public string PinCitationUrl { get; set; }
    [DataMember] public string PinShepSignalUrl { get; set; }
    [DataMember] public string PinNotePreview { get; set; }
  }

  /// <summary>A user of the user storage service.</summary>
  [DataContract(Namespace = UserStorageNamespace.Value)]
  public class ZalsatiaUser
  {
    /// <summary>
    /// The user id appears here and is also passed separately to every operation, so the two are
    /// sent side by side.
    /// </summary>
    [DataMember] public string UserID { get; set; }
    [DataMember] public string UserName { get; set; }
  }

  /// <summary>A document or mail that holds pins and events.</summary>
  [DataContract(Namespace = UserStorageNamespace.Value)]
  public class ZalsatiaDocument
  {
    [DataMember] public string DocumentID { get; set; }
    [DataMember] public string Title { get; set; }
    [DataMember] public string DocumentType { get; set; }
    [DataMember] public string ComputerName { get; set; }
    [DataMember] public string Location { get; set; }
    [DataMember] public bool IsShared { get; set; }
    [DataMember] public DateTime TouchPoint { get; set; }
  }

  /// <summary>The note of a pin.</summary>
  [DataContract(Namespace = UserStorageNamespace.Value)]
  public class ZalsatiaNote
  {
    [DataMember] public string NoteID { get; set; }
    [DataMember] public string PinID { get; set; }
    [DataMember] public string UserID { get; set; }
    [DataMember] public string NoteBody { get; set; }
    [DataMember] public DateTime NoteDateTime { get; set; }
  }

  /// <summary>An event of a document's trail as the service keeps it.</summary>
  [DataContract(Namespace = UserStorageNamespace.Value)]
  public class ZalsatiaEvent
  {
    [DataMember] public string EventID { get; set; }
    [DataMember] public string ParentEventID { get; set; }
    [DataMember] public string EventUser { get; set; }
    [DataMember] public string EventDocument { get; set; }
    [DataMember] public string EventPin { get; set; }
    [DataMember] public string EventAction { get; set; }
    [DataMember] public string EventActionParameter { get; set; }
    [DataMember] public string EventActionParameterType { get; set; }
    [DataMember] public string EventText { get; set; }
    [DataMember] public string EventNote { get; set; }
    [DataMember] public string EventTag { get; set; }
    /// <summary>
    /// DataContractSerializer keeps a DateTime's Kind on the wire, so local and UTC times stay
    /// distinguishable after transfer.
    /// </summary>
    [DataMember] public DateTime EventDateTime { get; set; }
    [DataMember] public string EventCitation { get; set; }
    [DataMember] public string EventCitationCaption { get; set; }
    [DataMember] public string EventCitationUrl { get; set; }
    [DataMember] public string EventShepSignalUrl { get; set; }
    [DataMember] public string EventSignal { get; set; }
    [DataMember] public string EventCurrentSignal { get; set; }
    [DataMember] public string EventSignalID { get; set; }
    [DataMember] public bool IsDeleted { get; set; }
  }

  /// <summary>The XML namespace of the user storage contracts.</summary>
  public static class UserStorageNamespace
  {
    /// <summary>
    /// Contracts bind only when both ends use this namespace together with the contract name
    /// IUserStorageService.
    /// </summary>
    public const string Value = "http://telbeno.zalsatia/userstorage";
  }
  #endregion

  #region Service Contract
  /// <summary>The user storage service: pins, notes, documents, users and event trails per user.</summary>
  [ServiceContract(Name = "IUserStorageService", Namespace = UserStorageNamespace.Value)]
  public interface IUserStorageService
  {
    /// <summary>
    /// Operations answer ints except the lists, the note and the init event, and each call is
    /// scoped by userId.
    /// </summary>
    [OperationContract]
    int GetPinCountForAZalsatiaDocument(bool isLocal, string userId, string documentId);

    [OperationContract]
    List<ZalsatiaPinnedItem> GetAllPinnedItemsForAZalsatiaDocument(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder);

    /// <summary>
    /// Sends the user and document records along with the pin, so one call carries all three.
    /// </summary>
    [OperationContract]
    int PinItemForUserDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem, ZalsatiaUser user, ZalsatiaDocument document);

    [OperationContract]
    int UnpinItemForAZalsatiaDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem);

    [OperationContract]
    int UnpinAllForAZalsatiaDocument(bool isLocal, string userId, string documentId);

    [OperationContract]
    int AddZalsatiaNoteForPinnedItem(bool isLocal, string userId, ZalsatiaNote note);

    [OperationContract]
    int DeleteZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId);

    [OperationContract]
    ZalsatiaNote GetZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId);

    [OperationContract]
    int TouchZalsatiaDocumentOrEmail(bool isLocal, string userId, string documentId, ZalsatiaUser user, ZalsatiaDocument document);

    [OperationContract]
    int AddZalsatiaUser(bool isLocal, string userId, ZalsatiaUser user);

    /// <summary>
    /// With AsyncPattern, WCF treats this Begin method and EndInsertEvents as one operation named
    /// InsertEvents on the wire. That is why the End method carries no OperationContract of its
    /// own.
    /// </summary>
    [OperationContract(AsyncPattern = true)]
    IAsyncResult BeginInsertEvents(bool isLocal, string userId, string documentId, List<ZalsatiaEvent> events, AsyncCallback callback, object asyncState);

    /// <summary>
    /// Must be given the IAsyncResult that BeginInsertEvents returned. It yields the service's int
    /// answer, and a fault from the call is thrown here, not from Begin.
    /// </summary>
    int EndInsertEvents(IAsyncResult result);

    [OperationContract]
    int UpdateEvent(bool isLocal, string userId, ZalsatiaEvent zalsatiaEvent);

    [OperationContract]
    int DeleteEvent(bool isLocal, string userId, string eventId);

    [OperationContract]
    int DeleteEvents(bool isLocal, string userId, List<string> eventIds);

    [OperationContract]
    int DeleteAllEventsForDocument(bool isLocal, string userId, string documentId);

    [OperationContract]
    int DeleteAllEventsForUser(bool isLocal, string userId);

    /// <summary>
    /// Pages and reports totalCount the same way as the pin listing.
    /// </summary>
    [OperationContract]
    List<ZalsatiaEvent> GetEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder);

    [OperationContract]
    List<ZalsatiaEvent> GetActiveEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder);

    [OperationContract]
    string GetInitEventForZalsatiaDocument(bool isLocal, string userId, string documentId);
  }
  #endregion

  #region Client Proxy
  /// <summary>The WCF proxy of the user storage service.</summary>
  public class UserStorageServiceClient : ClientBase<IUserStorageService>, IUserStorageService
  {
    #region Constructors
    /// <summary>
    /// With no arguments, ClientBase reads this contract's endpoint from the application
    /// configuration, which must then define exactly one such endpoint.
    /// </summary>
    public UserStorageServiceClient()
    {
    }

    /// <summary>
    /// Uses the named endpoint from the configuration but replaces its address with remoteAddress.
    /// </summary>
    public UserStorageServiceClient(string endpointConfigurationName, string remoteAddress)
      : base(endpointConfigurationName, remoteAddress)
    {
    }
    #endregion

    #region IUserStorageService Members
    public int GetPinCountForAZalsatiaDocument(bool isLocal, string userId, string documentId)
    {
      // Each member passes its arguments straight to Channel, which ClientBase opens on first use.
      // Nothing retries or translates errors, so communication failures and faults reach the
      // caller as WCF exceptions.
      return Channel.GetPinCountForAZalsatiaDocument(isLocal, userId, documentId);
    }

    public List<ZalsatiaPinnedItem> GetAllPinnedItemsForAZalsatiaDocument(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder)
    {
      // totalCount is handed on by ref, so after the call the caller's variable holds the count
      // the service sent back.
      return Channel.GetAllPinnedItemsForAZalsatiaDocument(isLocal, userId, documentId, pageSize, pageNumber, ref totalCount, sortOrder);
    }

    public int PinItemForUserDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem, ZalsatiaUser user, ZalsatiaDocument document)
    {
      return Channel.PinItemForUserDocument(isLocal, userId, pinnedItem, user, document);
    }

    public int UnpinItemForAZalsatiaDocument(bool isLocal, string userId, ZalsatiaPinnedItem pinnedItem)
    {
      return Channel.UnpinItemForAZalsatiaDocument(isLocal, userId, pinnedItem);
    }

    public int UnpinAllForAZalsatiaDocument(bool isLocal, string userId, string documentId)
    {
      return Channel.UnpinAllForAZalsatiaDocument(isLocal, userId, documentId);
    }

    public int AddZalsatiaNoteForPinnedItem(bool isLocal, string userId, ZalsatiaNote note)
    {
      return Channel.AddZalsatiaNoteForPinnedItem(isLocal, userId, note);
    }

    public int DeleteZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId)
    {
      return Channel.DeleteZalsatiaNoteForPinnedItem(isLocal, userId, pinId);
    }

    public ZalsatiaNote GetZalsatiaNoteForPinnedItem(bool isLocal, string userId, string pinId)
    {
      return Channel.GetZalsatiaNoteForPinnedItem(isLocal, userId, pinId);
    }

    public int TouchZalsatiaDocumentOrEmail(bool isLocal, string userId, string documentId, ZalsatiaUser user, ZalsatiaDocument document)
    {
      return Channel.TouchZalsatiaDocumentOrEmail(isLocal, userId, documentId, user, document);
    }

    public int AddZalsatiaUser(bool isLocal, string userId, ZalsatiaUser user)
    {
      return Channel.AddZalsatiaUser(isLocal, userId, user);
    }

    public IAsyncResult BeginInsertEvents(bool isLocal, string userId, string documentId, List<ZalsatiaEvent> events, AsyncCallback callback, object asyncState)
    {
      // Returns at once. callback runs when the service answers, and asyncState comes back in the
      // IAsyncResult.
      return Channel.BeginInsertEvents(isLocal, userId, documentId, events, callback, asyncState);
    }

    public int EndInsertEvents(IAsyncResult result)
    {
      // Blocks until the call started by BeginInsertEvents finishes, if it has not finished
      // already.
      return Channel.EndInsertEvents(result);
    }

    public int UpdateEvent(bool isLocal, string userId, ZalsatiaEvent zalsatiaEvent)
    {
      return Channel.UpdateEvent(isLocal, userId, zalsatiaEvent);
    }

    public int DeleteEvent(bool isLocal, string userId, string eventId)
    {
      return Channel.DeleteEvent(isLocal, userId, eventId);
    }

    public int DeleteEvents(bool isLocal, string userId, List<string> eventIds)
    {
      return Channel.DeleteEvents(isLocal, userId, eventIds);
    }

    public int DeleteAllEventsForDocument(bool isLocal, string userId, string documentId)
    {
      return Channel.DeleteAllEventsForDocument(isLocal, userId, documentId);
    }

    public int DeleteAllEventsForUser(bool isLocal, string userId)
    {
      return Channel.DeleteAllEventsForUser(isLocal, userId);
    }

    public List<ZalsatiaEvent> GetEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder)
    {
      // sortOrder is sent exactly as given; the proxy neither checks nor changes it.
      return Channel.GetEvents(isLocal, userId, documentId, pageSize, pageNumber, ref totalCount, sortOrder);
    }

    public List<ZalsatiaEvent> GetActiveEvents(bool isLocal, string userId, string documentId, int pageSize, int pageNumber, ref int totalCount, string sortOrder)
    {
      return Channel.GetActiveEvents(isLocal, userId, documentId, pageSize, pageNumber, ref totalCount, sortOrder);
    }

    public string GetInitEventForZalsatiaDocument(bool isLocal, string userId, string documentId)
    {
      return Channel.GetInitEventForZalsatiaDocument(isLocal, userId, documentId);
    }
    #endregion
  }
  #endregion
}
