namespace Telbeno.Zalsatia.Common
{
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Xml.Linq;
  using Microsoft.Office.Interop.Word;

  /// <summary>What the research service found in a document: citations, entities and cite contexts.</summary>
  public class Context
  {
    #region Public Properties
    public Collection<ICitation> Citations { get; private set; }

    public Collection<Entity> Entities { get; private set; }

    public Collection<CiteContext> CiteContexts { get; private set; }

    /// <summary>The ln-fragments element of the answer.</summary>
    public XElement FragmentElements { get; set; }

    /// <summary>The cite-context element of the answer.</summary>
    public XElement CiteContextElements { get; set; }
    #endregion

    #region Public Methods
    public void SetCitationCollection(Collection<ICitation> citations)
    {
      Citations = citations;
    }

    public void SetEntityCollection(Collection<Entity> entities)
    {
      Entities = entities;
    }

    public void InitCiteContexts(Collection<CiteContext> citeContexts)
    {
      CiteContexts = citeContexts;
    }
    #endregion
  }

  /// <summary>A citation found in a document.</summary>
  public interface ICitation
  {
    /// <summary>The citation's place in the order of the document's citations.</summary>
    int Start { get; set; }
  }

  /// <summary>A citation found in a document, with the places it stands and its research URLs.</summary>
  public class Citation : ICitation
  {
    public int Start { get; set; }
    public string GetCitedDocsFullText { get; set; }
    public string CaseName { get; set; }
    public string Display { get; set; }
    public string Link { get; set; }
    public string Name { get; set; }
    public string CountryCode { get; set; }
    public string Type { get; set; }
    public string Reporter { get; set; }
    public int Signal { get; set; }
    public string FallBack { get; set; }
    public string ParallelCites { get; set; }
    public string CiteUrl { get; set; }
    public string ShepardReportUrl { get; set; }
    public Collection<Offset> Offsets { get; private set; }

    /// <summary>Starts an empty list of offsets.</summary>
    public void InitOffsets()
    {
      Offsets = new Collection<Offset>();
    }
  }

  /// <summary>A named entity (judge, company, ...) found in a document.</summary>
  public class Entity
  {
    public string Display { get; set; }
    public string Id { get; set; }
    public string EntityType { get; set; }
    public string UserText { get; set; }
    public string Companyurl { get; set; }
    public string companytype { get; set; }
    public Collection<Offset> Offsets { get; private set; }

    public void InitOffsets(Collection<Offset> offsets)
    {
      Offsets = offsets;
    }
  }

  /// <summary>A page of the cited document that a citation refers to.</summary>
  public class CiteContext
  {
    public int Signal { get; set; }
    public int Start { get; set; }
    public int End { get; set; }
    public string Href { get; set; }
    public int Number { get; set; }
  }

  /// <summary>Where a citation or entity stands: its position and length, in a story.</summary>
  public class Offset
  {
    public StoryType WordStoryType { get; set; }
    public int Position { get; set; }
    public int Length { get; set; }
  }

  /// <summary>A story of the document and the range of positions it covers.</summary>
  public class StoryType
  {
    public int Start { get; set; }
    public int End { get; set; }
    public WdStoryType WordStoryType { get; set; }
  }

  /// <summary>A citation the document tracker found, with the story it stands in.</summary>
  public class DTCitations
  {
    public int Start { get; set; }
    public int End { get; set; }
    public string Story { get; set; }
    public string FullText { get; set; }
  }

  /// <summary>The document being researched, as the ranges of its stories.</summary>
  public class TelbenoDocument
  {
    #region Private Members
    private readonly List<StoryType> m_stories;
    #endregion

    #region Constructor
    public TelbenoDocument(IEnumerable<StoryType> stories)
    {
      m_stories = stories.ToList();
    }
    #endregion

    #region Public Methods
    /// <summary>The story whose range holds the position, or null when none does.</summary>
    public StoryType GetStoryType(int position)
    {
      return m_stories.FirstOrDefault(story => story.Start <= position && position < story.End);
    }
    #endregion
  }
}
