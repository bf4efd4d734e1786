/*
 * Drives the services layer as one console run, each step feeding the next. It retrieves the
 * configuration while a timer dismisses the version notice, then runs a context search and
 * analyzes a sample sentence into citations and entities. It pins the first citation with a note
 * and records two events, waiting until storage returns them. Finally it looks up cited text by
 * key.
 */
namespace Telbeno.Zalsatia.Example
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Threading;
  using System.Windows.Forms;
  using System.Xml.Linq;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.Dialogs;
  using Telbeno.Zalsatia.Services;
  using Telbeno.Zalsatia.Versioning;

  /// <summary>Plays the add-in host's part against the stand-in services and prints what comes back.</summary>
  public static class Program
  {
    /// <summary>
    /// Sample input for the analysis. The story built below spans the whole string, so the citation
    /// offsets printed later index into it.
    /// </summary>
    private const string Text = "In Roe v. Wade, 410 U.S. 113, Earl Warren was not on the bench.";

    public static void Main()
    {
      // Under Mono the first URL encoding would otherwise swap the application's configuration.
      System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
      ServiceClient client = ServiceClient.Current;
      NetworkUserStorageAreaService storage = NetworkUserStorageAreaService.Current;

      // The mandatory version notice opens as a dialog; this timer reads it and presses OK.
      System.Windows.Forms.Timer okPresser = new System.Windows.Forms.Timer { Interval = 500 };
      // Closing a form removes it from Application.OpenForms, so the matching dialogs are copied
      // with ToList first; otherwise the loop would walk a collection that changes under it.
      okPresser.Tick += (sender, e) =>
      {
        foreach (Form dialog in Application.OpenForms.OfType<VersionDialog>().ToList())
        {
          // Reads the Label that VersionDialog adds under the name versionMessage. If that name
          // changes, the indexer returns null and the Text access throws.
          Console.WriteLine("Version notice: " + dialog.Controls["versionMessage"].Text);
          dialog.Close();
        }
      };
      // Main runs no message loop of its own, and a Windows Forms timer ticks only through one. So
      // ticks arrive only while RetrieveConfig pumps messages, as it does while the notice is
      // open.
      okPresser.Start();
      client.RetrieveConfig(VCMCaller.StartupVcmCaller);
      okPresser.Stop();
      // Under Mono a synchronous WCF call waits forever on the forms context that the dialog installed.
      SynchronizationContext.SetSynchronizationContext(null);
      // ConfigId and the image lookup read what RetrieveConfig stored, so they must come after it.
      Console.WriteLine("Configuration " + client.ConfigId + ", image 'pin': " + client.GetStringEncodedImage("pin"));

      // The arguments follow IServiceClient.GetContextBasedData: jurisdiction id "1", app id "1",
      // page "2" and no additional parameters.
      Console.WriteLine("Search 'Roe': " + client.GetContextBasedData("Roe", "1", "1", "2", null));

      StoryType main = new StoryType { Start = 0, End = Text.Length, WordStoryType = Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory };
      // Analyze fills the empty Context from what GetCitationService returns for Text, over the
      // single story.
      Context context = client.Analyze(client.GetCitationService(Text, "1", "1", "reload", null, null), new Context(), new TelbenoDocument(new[] { main }));
      foreach (Citation citation in context.Citations.Cast<Citation>())
      {
        Console.WriteLine("Citation {0} ({1}) at {2}, signal {3}", citation.Display, citation.CiteUrl, citation.Offsets[0].Position, citation.Signal);
      }
      foreach (Entity entity in context.Entities)
      {
        Console.WriteLine("Entity {0} ({1}) at {2}", entity.Display, entity.EntityType, entity.Offsets[0].Position);
      }

      // A new id each run means storage holds no earlier pins or events for it; the Single call
      // and the event count below rely on that.
      Guid documentId = Guid.NewGuid();
      // First throws InvalidOperationException when the analysis found no citation, so this run
      // needs at least one.
      Citation first = context.Citations.Cast<Citation>().First();
      // Both URLs go through new Uri, which throws UriFormatException unless CiteUrl and
      // ShepardReportUrl are absolute. first.Signal is cast straight to CitationSignal.
      storage.PinItem(new PinnedItem { DocumentId = documentId, DocumentName = "Brief.docx", Title = first.CaseName, Url = new Uri(first.CiteUrl), PinDateTime = DateTime.Now, Citation = new ZalsatiaCitation { CitationUniqueText = first.Name, CitationDisplayText = first.Display, Signal = (CitationSignal)first.Signal, CitationPermaUrl = new Uri(first.CiteUrl), CitaionShepUrl = new Uri(first.ShepardReportUrl) } });
      // Storage hands pin ids back as strings, and the note is keyed by the parsed Guid.
      storage.AddUpdateNote(new Guid(storage.GetPinnedItems(documentId, null).Single().PinId), "Check the dissent", OfficeAppType.Word);
      foreach (PinnedItem pin in storage.GetPinnedItems(documentId, null))
      {
        Console.WriteLine("Pin {0}: {1}, signal {2}, note '{3}'", pin.PinId, pin.Title, pin.Citation.Signal, pin.NotesPreview);
      }

      Collection<ZalsatiaEvent> events = new Collection<ZalsatiaEvent>
      {
        new ZalsatiaEvent { EventId = Guid.NewGuid(), Arguments = new ZalsatiaEventArguments { ActionPerformed = ZalsatiaAction.Init, ActionType = ZalsatiaActionParameterType.text, ActionParameter = "open", EventText = "Brief opened", EventTag = "example", PinNotes = string.Empty, EventDateTime = DateTime.Now } },
        new ZalsatiaEvent { EventId = Guid.NewGuid(), Arguments = new ZalsatiaEventArguments { ActionPerformed = ZalsatiaAction.Navigate, ActionType = ZalsatiaActionParameterType.hyperLink, ActionParameter = first.Display, Url = new Uri(first.CiteUrl), EventTag = "example", PinNotes = string.Empty, EventDateTime = DateTime.Now } }
      };
      // The bool result is not read; completion is detected by the polling below.
      storage.InsertEventsAsync(events, documentId);
      // The insert is asynchronous: wait until the service holds both events.
      string eventXml;
      // Each pass parses the trail again and counts the root's Event children. The loop ends once
      // the count reaches events.Count, which is 2, sleeping 100 ms between tries.
      while (XDocument.Parse(eventXml = storage.GetEventXml(documentId, documentId)).Root.Elements("Event").Count() < events.Count)
      {
        Thread.Sleep(100);
      }
      Console.WriteLine("Events: " + eventXml);

      Dictionary<string, string> found = CitationServiceClient.Instance.GetCitations(new Dictionary<string, string> { { "brief", "Miranda" }, { "memo", "Nobody v. Nothing" } });
      foreach (KeyValuePair<string, string> answer in found)
      {
        Console.WriteLine("Lookup {0}: '{1}'", answer.Key, answer.Value);
      }
    }
  }
}
