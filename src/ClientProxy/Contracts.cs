namespace LN.LMO.LNI.Shared.Contracts.Data
{
  using System.Runtime.Serialization;

  /// <summary>The XML namespace of the data service contracts.</summary>
  public static class DataContractNamespace
  {
    public const string Value = "http://telbeno.zalsatia/data";
  }

  /// <summary>What the data service records of the call that made a request.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class InstrumentationDataRequest
  {
    [DataMember] public string Functionality { get; set; }
    [DataMember] public string Category { get; set; }
    [DataMember] public string UserId { get; set; }
    [DataMember] public string Timestamp { get; set; }
    [DataMember] public string AppType { get; set; }
    [DataMember] public string LmoVersion { get; set; }
    [DataMember] public string Details { get; set; }
    [DataMember] public string LNGUID { get; set; }
    [DataMember] public string HostName { get; set; }
    [DataMember] public string Resource { get; set; }
    [DataMember] public string Ip { get; set; }
    [DataMember] public string OS { get; set; }
    [DataMember] public string Timezone { get; set; }
    [DataMember] public string ScreenResolution { get; set; }
  }

  /// <summary>A search of the data service for a term, on one page of the research pane.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class SearchTermRequest
  {
    [DataMember] public string PageId { get; set; }
    [DataMember] public string SearchTerm { get; set; }
    [DataMember] public string JurisdictionId { get; set; }
    [DataMember] public string AppId { get; set; }
    [DataMember] public InstrumentationDataRequest Instrumentationdata { get; set; }
  }

  /// <summary>Asks for suggestions as the user types.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class SuggestRequest : SearchTermRequest
  {
  }

  /// <summary>Asks for search results.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class SearchRequest : SearchTermRequest
  {
  }

  /// <summary>Asks for cases, forms and precedents.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class CasesAndFormsRequest : SearchTermRequest
  {
  }

  /// <summary>Asks for the citations and entities in a text.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class BackgroundRequest
  {
    [DataMember] public string AppId { get; set; }
    [DataMember] public string JurisdictionId { get; set; }
    [DataMember] public string HtmlText { get; set; }
    [DataMember] public string EntitySourceNames { get; set; }
    [DataMember] public string Operation { get; set; }
    [DataMember] public string BackgroundWithDUI { get; set; }
    [DataMember] public string LMOVersion { get; set; }
    [DataMember] public InstrumentationDataRequest Instrumentationdata { get; set; }
  }

  /// <summary>Asks for the data of one entity or case.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class EntityRequest
  {
    [DataMember] public string Display { get; set; }
    [DataMember] public string AppId { get; set; }
    [DataMember] public string JurisdictionId { get; set; }
    [DataMember] public string CitationFlag { get; set; }
    [DataMember] public string EntityType { get; set; }
    [DataMember] public InstrumentationDataRequest Instrumentationdata { get; set; }
  }

  /// <summary>Asks VCM for the configuration and version data of a build.</summary>
  [DataContract(Namespace = DataContractNamespace.Value)]
  public class VCMData
  {
    [DataMember] public string ProductId { get; set; }
    [DataMember] public string BuildVersion { get; set; }
    [DataMember] public string ETagId { get; set; }
    [DataMember] public string LNIVersion { get; set; }
    [DataMember] public InstrumentationDataRequest Instrumentationdata { get; set; }
  }
}
