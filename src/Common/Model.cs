namespace Telbeno.Zalsatia.Common
{
  using System;

  #region Enums
  /// <summary>The research signal of a citation; the service's numbers are cast to it.</summary>
  public enum CitationSignal
  {
    SignalNotFound = 0
  }

  /// <summary>What was done in a document, as the event trail records it.</summary>
  public enum ZalsatiaAction
  {
    Init,
    Navigate,
    Pin
  }

  /// <summary>What an event's action parameter holds.</summary>
  public enum ZalsatiaActionParameterType
  {
    hyperLink,
    citation,
    text
  }

  /// <summary>The office application hosting the add-in.</summary>
  public enum OfficeAppType
  {
    Word,
    Outlook
  }

  /// <summary>The features that instrumentation records.</summary>
  public enum InstrumentationFunctionality
  {
    reload,
    search,
    suggest,
    formsprecedents,
    vcm,
    PinItem_Success,
    UnPinItem_Success,
    AddNote_Success,
    DeleteNote
  }
  #endregion

  #region Pins and citations
  /// <summary>Carries the item that was just pinned.</summary>
  public class PinAddedEventArgs : EventArgs
  {
    public PinnedItem Pin { get; set; }
  }

  /// <summary>The jurisdiction a pin was made in.</summary>
  public class Jurisdiction
  {
  }

  /// <summary>An item the user pinned in a document.</summary>
  public class PinnedItem
  {
    public string PinId { get; set; }
    public Guid DocumentId { get; set; }
    public string DocumentName { get; set; }
    public string DocumentType { get; set; }
    public OfficeAppType AppType { get; set; }
    public string UserId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Operation { get; set; }
    public DateTime PinDateTime { get; set; }
    public string RawText { get; set; }
    public string SearchText { get; set; }
    public Uri Url { get; set; }
    public string NotesPreview { get; set; }
    public Jurisdiction CurrentJurisdiction { get; set; }
    public ZalsatiaCitation Citation { get; set; }
  }

  /// <summary>A citation with its research signal and the URLs that lead to it.</summary>
  public class ZalsatiaCitation
  {
    public string CitationUniqueText { get; set; }
    public string CitationDisplayText { get; set; }
    public CitationSignal Signal { get; set; }
    public bool IsCitationPresent { get; set; }
    public bool HasChanged { get; set; }
    public int NewSignal { get; set; }
    public Uri CitationPermaUrl { get; set; }
    public Uri CitaionShepUrl { get; set; }
    public string CitationDeliveryUrl { get; set; }
    public string CitationPublicUrl { get; set; }
  }
  #endregion

  #region Events
  /// <summary>One entry of a document's event trail.</summary>
  public class ZalsatiaEvent
  {
    public Guid EventId { get; set; }
    public Guid ParentEventId { get; set; }
    public ZalsatiaEventArguments Arguments { get; set; }
  }

  /// <summary>What an event of the trail records.</summary>
  public class ZalsatiaEventArguments
  {
    public ZalsatiaAction ActionPerformed { get; set; }
    public ZalsatiaActionParameterType ActionType { get; set; }
    public string ActionParameter { get; set; }
    public Uri Url { get; set; }
    public ZalsatiaCitation Citation { get; set; }
    public int Signal { get; set; }
    public DateTime EventDateTime { get; set; }
    public Guid DocumentId { get; set; }
    public Guid PinId { get; set; }
    public Guid ParentEventId { get; set; }
    public string PinNotes { get; set; }
    public string EventTag { get; set; }
    public string EventText { get; set; }
    public string UserId { get; set; }
    public bool IsDeleted { get; set; }
  }
  #endregion

  #region Instrumentation
  /// <summary>One instrumentation record.</summary>
  public class InstrumentationData
  {
    public string Functionality { get; set; }
    public string Category { get; set; }
    public string UserId { get; set; }
    public string Timestamp { get; set; }
    public string AppType { get; set; }
    public string LmoVersion { get; set; }
    public string Details { get; set; }
    public string LNGUID { get; set; }
    public string HostName { get; set; }
    public string Resource { get; set; }
    public string Ip { get; set; }
    public string OS { get; set; }
    public string Timezone { get; set; }
    public string ScreenResolution { get; set; }
  }
  #endregion
}
