/*
 * Runs the research calls of ServiceClient and CitationServiceClient against the server that
 * StandInFixture runs, and checks the XML, Context or dictionary each call returns. Every test
 * shares the single ServiceClient.Current instance. The "StandIn" collection makes xUnit run these
 * tests one at a time alongside the other classes in that collection. The citation-service tests
 * pass GetCitationService output straight into Analyze, so one pass covers both the request and
 * the parsing of its answer.
 */
namespace Telbeno.Zalsatia.Services.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Xml.Linq;
  using Microsoft.Office.Interop.Word;
  using Telbeno.Zalsatia.Common;
  using Xunit;

  /// <summary>The research jobs of ServiceClient and CitationServiceClient against the stand-in.</summary>
  [Collection("StandIn")]
  public class ResearchTests
  {
    /// <summary>
    /// Shared input for several tests. Expected positions are taken with IndexOf on this same
    /// string, so they follow any edit to it. The expected names, ids and signals are written into
    /// the asserts, so those would not follow an edit.
    /// </summary>
    private const string Text = "In Roe v. Wade, 410 U.S. 113, Earl Warren was not on the bench; see 5 U.S. 137.";

    private readonly StandInFixture m_standIn;
    /// <summary>
    /// Every test in this class calls the same ServiceClient.Current instance rather than a fresh
    /// client.
    /// </summary>
    private readonly ServiceClient m_client = ServiceClient.Current;

    /// <summary>
    /// xUnit supplies the collection fixture, and the class keeps it so a test can call
    /// WhileConfigIsRetrieved on it.
    /// </summary>
    public ResearchTests(StandInFixture standIn)
    {
      m_standIn = standIn;
    }

    /// <summary>
    /// Returns the text of each Datum child of the root in document order. It throws on a null
    /// document, so it is only used where a result is expected.
    /// </summary>
    private static IEnumerable<string> Datums(XDocument data)
    {
      return data.Root.Elements("Datum").Select(datum => datum.Value);
    }

    [Fact]
    public void ContextBasedDataTakesThePageBranch()
    {
      // Suggest (page 1) finds names that start with the term, search (page 2) names that hold it.
      Assert.Equal(new[] { "Marbury v. Madison" }, Datums(m_client.GetContextBasedData("ma", "1", "2", "1", null)));
      // The same term "ma" with page "2" also returns the second name. Page "1" above returned
      // only the first.
      Assert.Equal(new[] { "Marbury v. Madison", "John Marshall" }, Datums(m_client.GetContextBasedData("ma", "1", "2", "2", null)));
      // Page "3" takes a topic phrase and returns the case that matches it.
      Assert.Equal(new[] { "Marbury v. Madison" }, Datums(m_client.GetContextBasedData("judicial review", "1", "2", "3", null)));
      // A page named by an entity type returns descriptive text for the given name.
      Assert.Contains("Chief Justice of the United States from 1801 to 1835.", Datums(m_client.GetContextBasedData("John Marshall", "1", "2", "Judge", null)));
      // For the "case" page, the Page attribute echoes the request. The first Datum is a documents
      // query with the citation percent-encoded, so each space becomes %20.
      XDocument caseData = m_client.GetContextBasedData("410 U.S. 113", "1", "2", "case", null);
      Assert.Equal("case", (string)caseData.Root.Attribute("Page"));
      Assert.Equal("http://127.0.0.1:18080/documents?q=410%20U.S.%20113", Datums(caseData).First());
      // A "shepardsreport" request comes back labelled "report", so the Page attribute does not
      // always equal the requested page.
      Assert.Equal("report", (string)m_client.GetContextBasedData("384 U.S. 436", "1", "2", "shepardsreport", null).Root.Attribute("Page"));
      // With an empty page and the whole escaped Text as the term, the call returns only the
      // entity name found in the sentence.
      Assert.Equal(new[] { "Earl Warren" }, Datums(m_client.GetContextBasedData(Uri.EscapeDataString(Text), "1", "2", string.Empty, null)));
      // An empty term gives null, not an empty document.
      Assert.Null(m_client.GetContextBasedData(string.Empty, "1", "2", "1", null));
      // RunQuery takes the raw query string (q, j, pageid, appid). It must give the same datums as
      // GetContextBasedData with the same term and page "1".
      Assert.Equal(Datums(m_client.GetContextBasedData("Roe", "1", "2", "1", null)), Datums(m_client.RunQuery("q=Roe&j=1&pageid=1&appid=2")));
    }

    [Fact]
    public void ContextBasedDataOfAnyOtherPageUsesTheDataServerTemplate()
    {
      // Assigned inside the lambda and read only after WhileConfigIsRetrieved has returned.
      XDocument data = null;
      // A page outside the fixed set is answered from the configuration retrieved from the server,
      // so the call has to run while the fixture serves that configuration.
      m_standIn.WhileConfigIsRetrieved(() => data = m_client.GetContextBasedData("Miranda", "1", "2", "opinions", null));

      Assert.Equal("opinions", (string)data.Root.Attribute("Page"));
      Assert.Equal(new[] { "Miranda v. Arizona" }, Datums(data));
    }

    [Fact]
    public void CitationServiceMergesListedCitationsWithTheEntities()
    {
      // The last argument is a pipe-separated list of citations to look for. The middle entry is
      // not in Text and is dropped. Ids are list positions, which is why the kept ones are 0 and
      // 2.
      XDocument merged = XDocument.Parse(m_client.GetCitationService(Text, "1", "1", "reload", null, null, "410 U.S. 113|9 Zz. 1|5 U.S. 137"));

      Assert.Equal(new[] { "0", "2" }, merged.Descendants("ln-cite").Select(cite => (string)cite.Attribute("id")));
      Assert.Equal(new[] { "Earl Warren" }, merged.Descendants("ln-entity").Select(entity => (string)entity.Attribute("display")));
      // One tracked entry per listed citation, matched by position. The document passed to Analyze
      // below has no stories, so these entries alone supply each citation's story and full text.
      List<DTCitations> tracked = new List<DTCitations>
      {
        new DTCitations { Start = 16, End = 28, Story = "wdMainTextStory", FullText = "Roe v. Wade, 410 U.S. 113 (1973)" },
        new DTCitations { Start = 0, End = 3, Story = "wdFootnotesStory" },
        new DTCitations { Start = 3, End = 13, Story = "wdFootnotesStory" }
      };
      Context context = m_client.Analyze(merged.ToString(), new Context(), new TelbenoDocument(new StoryType[0]), tracked);
      // Id 0 takes tracked[0] (main text, with full text). Id 2 takes tracked[2] (footnotes, no
      // FullText), which is why the second full text is empty.
      Assert.Equal(new[] { "wdMainTextStory", "wdFootnotesStory" }, context.Citations.Cast<Citation>().Select(c => c.Offsets.Single().WordStoryType.WordStoryType.ToString()));
      Assert.Equal(new[] { "Roe v. Wade, 410 U.S. 113 (1973)", string.Empty }, context.Citations.Cast<Citation>().Select(c => c.GetCitedDocsFullText));
    }

    [Fact]
    public void CitationServiceWithoutAListFindsCitationsAndEntitiesInTheText()
    {
      string result = m_client.GetCitationService(Text, "1", "1", "reload", null, null);
      // A single main story covers the whole of Text, so every offset the service returns falls
      // inside it.
      StoryType main = new StoryType { Start = 0, End = Text.Length, WordStoryType = WdStoryType.wdMainTextStory };

      Context context = m_client.Analyze(result, new Context(), new TelbenoDocument(new[] { main }));

      List<Citation> citations = context.Citations.Cast<Citation>().ToList();
      // Without a list, the service finds the citations itself and returns them in text order.
      Assert.Equal(new[] { "Roe v. Wade", "Marbury v. Madison" }, citations.Select(c => c.CaseName));
      Assert.Equal(Text.IndexOf("410 U.S. 113", StringComparison.Ordinal), citations[0].Offsets.Single().Position);
      Assert.Equal("http://127.0.0.1:18080/documents?q=410%20U.S.%20113", citations[0].CiteUrl);
      Entity judge = context.Entities.Single();
      Assert.Equal(Text.IndexOf("Earl Warren", StringComparison.Ordinal), judge.Offsets.Single().Position);
      // The entity's offset holds the very StoryType instance passed in, not a copy.
      Assert.Same(main, judge.Offsets.Single().WordStoryType);
      // The cite contexts come back in text order, with signals 3 and then 1.
      Assert.Equal(new[] { 3, 1 }, context.CiteContexts.Select(c => c.Signal));
    }

    [Fact]
    public void DifferentialCitationsMarkOnlyPresentCitationsWhoseSignalChanged()
    {
      // Builds a citation from its unique text, an integer signal cast to CitationSignal, and its
      // presence flag.
      Func<string, int, bool, ZalsatiaCitation> cite = (text, signal, present) => new ZalsatiaCitation { CitationUniqueText = text, Signal = (CitationSignal)signal, IsCitationPresent = present };
      Collection<ZalsatiaCitation> citations = new Collection<ZalsatiaCitation>
      {
        cite("410 U.S. 113", 1, true),
        cite("5 U.S. 137", 1, true),
        cite("347 U.S. 483", 0, true),
        cite("1 F.4th 1", 0, true),
        cite("384 U.S. 436", 1, false),
        cite("9 Zz. 1", 0, true)
      };

      // The asserts read the same items afterwards, so this call must set HasChanged and NewSignal
      // on them in place.
      m_client.GetDifferentialCitations(citations);

      // Only the first item is present and gets a server signal (3) that differs from its own (1).
      // The absent item stays unmarked whatever its signal, and so do the unknown citation and the
      // unchanged ones.
      Assert.Equal(new[] { true, false, false, false, false, false }, citations.Select(c => c.HasChanged));
      Assert.Equal(3, citations[0].NewSignal);
    }

    [Fact]
    public void PinnedItemsCarryNewSignalsWhenAsked()
    {
      NetworkUserStorageAreaService storage = NetworkUserStorageAreaService.Current;
      Guid documentId = Guid.NewGuid();
      foreach (string[] pin in new[] { new[] { "Roe v. Wade", "410 U.S. 113" }, new[] { "384 U.S. 436", "384 U.S. 436" } })
      {
        storage.PinItem(new PinnedItem { DocumentId = documentId, Title = pin[0], Citation = new ZalsatiaCitation { CitationUniqueText = pin[1], Signal = (CitationSignal)1, CitationPermaUrl = new Uri("http://127.0.0.1:18080/cite") } });
      }

      // The third argument asks for current signals to be compared with the stored ones.
      Collection<PinnedItem> pins = storage.GetPinnedItems(documentId, null, true);

      // The first pin was stored with signal 1 and now reports 3, so only it is marked, with 3 in
      // NewSignal.
      Assert.Equal(new[] { true, false }, pins.Select(pin => pin.Citation.HasChanged));
      Assert.Equal(3, pins[0].Citation.NewSignal);
    }

    [Fact]
    public void CitationLookupAnswersEachTerm()
    {
      // Each key maps to the answer for its term, and an unknown term gets an empty string. An
      // empty request gives null, not an empty dictionary.
      Dictionary<string, string> answers = CitationServiceClient.Instance.GetCitations(new Dictionary<string, string> { { "first", "Roe v. Wade" }, { "second", "Nobody v. Nothing" } });

      Assert.Equal("Roe v. Wade, 410 U.S. 113", answers["first"]);
      Assert.Equal(string.Empty, answers["second"]);
      Assert.Null(CitationServiceClient.Instance.GetCitations(new Dictionary<string, string>()));
    }
  }
}
