/*
 * Checks the ServiceClient and VersionManager work that needs no server: loading the UI template
 * and its images, turning a citation-service XML response into a Context, and reading a version
 * status. The hand-written response in the Analyze test spells out the elements and attributes
 * Analyze reads. These are ln-cite with nested Data pages, ln-entity, and cite-context-page.
 * Offsets are written as comma-separated "start:length" pairs and are matched against the story
 * ranges of the TelbenoDocument passed in.
 */
namespace Telbeno.Zalsatia.Services.Tests
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml.Linq;
  using Microsoft.Office.Interop.Word;
  using Telbeno.Zalsatia.Common;
  using Xunit;

  /// <summary>The jobs of ServiceClient and VersionManager that need no server (in the stand-in collection only to run in turn with the tests that change the user folder).</summary>
  [Collection("StandIn")]
  public class ServiceClientOfflineTests
  {
    [Fact]
    public void LoadUITemplateCachesTheShippedImages()
    {
      // The asserts below read what this call has just loaded: the config id and the encoded
      // images by name.
      ServiceClient.Current.LoadUITemplate();

      Assert.Equal("100", ServiceClient.Current.ConfigId);
      // The whole encoded string must match here, while the next image is checked by prefix only.
      Assert.Equal("R0lGODlhAQABAIAAAP///wAAACwAAAAAAQABAAACAkQBADs=", ServiceClient.Current.GetStringEncodedImage("pin"));
      Assert.StartsWith("R0lGODlhAQABAIAAAAAAAP", ServiceClient.Current.GetStringEncodedImage("note"));
      // A name missing from the template gives null rather than throwing.
      Assert.Null(ServiceClient.Current.GetStringEncodedImage("unknown"));
    }

    [Fact]
    public void AnalyzePlacesCitationsEntitiesAndCiteContextsInTheirStories()
    {
      // Format slots: {0} is the id, also used in the link and URLs; {1} the case name; {2} the
      // display text; {3} the signal; {4} the offsets. The nested "case" and "report" pages supply
      // CaseUrl and ReportUrl.
      const string cite = "<ln-cite id='{0}' casename='{1}' display='{2}' link='l{0}' name='{1}' countryCode='US' type='case' reporter='U.S.' signal='{3}' fallback='' parallelcites='' offsets='{4}'>"
        + "<Data><Data Page='case'><Datum Id='CaseUrl'>http://127.0.0.1/case/{0}</Datum></Data><Data Page='report'><Datum Id='ReportUrl'>http://127.0.0.1/report/{0}</Datum></Data></Data></ln-cite>";
      string response = "<ln-response><ln-fragments><ln-citations>"
        + string.Format(cite, 0, "Roe v. Wade", "410 U.S. 113", 3, "10:12")
        + string.Format(cite, 1, "Marbury v. Madison", "5 U.S. 137", 1, "130:10,150:10")
        + "</ln-citations><ln-entities><ln-entity id='e1' display='John Marshall' type='Judge' userText='Marshall' offsets='40:8' /></ln-entities></ln-fragments>"
        + "<cite-context><cite-context-pages signal='3'><cite-context-page start='5' end='9' href='http://127.0.0.1/p/5' number='2' /></cite-context-pages></cite-context></ln-response>";
      // Stories split the text at 100, so an offset's position decides its story.
      StoryType main = new StoryType { Start = 0, End = 100, WordStoryType = WdStoryType.wdMainTextStory };
      StoryType notes = new StoryType { Start = 100, End = 200, WordStoryType = WdStoryType.wdFootnotesStory };

      Context context = ServiceClient.Current.Analyze(response, new Context(), new TelbenoDocument(new[] { main, notes }));

      List<Citation> citations = context.Citations.Cast<Citation>().ToList();
      Assert.Equal(new[] { 1, 2 }, citations.Select(c => c.Start));
      Assert.Equal("Roe v. Wade", citations[0].CaseName);
      Assert.Equal(3, citations[0].Signal);
      Assert.Same(main, citations[0].Offsets.Single().WordStoryType);
      // Offset "10:12" yields one offset of length 12 at position 10, inside the main story.
      Assert.Equal(12, citations[0].Offsets.Single().Length);
      // "130:10,150:10" yields two offsets, and both lie between 100 and 200, so both fall in the
      // footnotes story.
      Assert.Equal(new[] { notes, notes }, citations[1].Offsets.Select(o => o.WordStoryType));
      Assert.Equal("http://127.0.0.1/case/1", citations[1].CiteUrl);
      // The case and report URLs come from the Datum under the matching Data page of that
      // citation.
      Assert.Equal("http://127.0.0.1/report/1", citations[1].ShepardReportUrl);
      Entity entity = context.Entities.Single();
      Assert.Equal("Judge", entity.EntityType);
      // The entity's offset "40:8" lies below 100 and so falls in the main story.
      Assert.Same(main, entity.Offsets.Single().WordStoryType);
      CiteContext citeContext = context.CiteContexts.Single();
      // The signal, start, end and number attributes are read as integers, in that order here.
      Assert.Equal(new[] { 3, 5, 9, 2 }, new[] { citeContext.Signal, citeContext.Start, citeContext.End, citeContext.Number });
      // FragmentElements keeps the ln-fragments element itself, not its children.
      Assert.Equal("ln-fragments", context.FragmentElements.Name.LocalName);
    }

    [Fact]
    public void AnalyzeWithoutADocumentGivesNull()
    {
      // Without a document there are no stories to place offsets in, and the result is null even
      // for a valid response.
      Assert.Null(ServiceClient.Current.Analyze("<ln-response />", new Context(), null));
    }

    /// <summary>
    /// Status "2" maps to Mandatory. A missing or non-numeric status falls back to Proceed instead
    /// of throwing.
    /// </summary>
    [Theory]
    [InlineData("<versionupdate status='2' />", VersionStatus.Mandatory)]
    [InlineData("<versionupdate />", VersionStatus.Proceed)]
    [InlineData("<versionupdate status='soon' />", VersionStatus.Proceed)]
    public void GetVersionStatusReadsTheStatusAttribute(string versionUpdate, VersionStatus expected)
    {
      Assert.Equal(expected, VersionManager.GetVersionStatus(XElement.Parse(versionUpdate)));
    }
  }
}
