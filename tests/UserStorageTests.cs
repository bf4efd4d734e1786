/*
 * Drives the pin, note, document, user and event-trail calls of NetworkUserStorageAreaService
 * against the server that StandInFixture runs. Each test works on a new document Guid, so its rows
 * stay apart from the other tests. The signed-in user comes from Preferences.xml in the user
 * folder; AsUser rewrites that file to switch user and always writes it back. Events are inserted
 * asynchronously, so trail reads poll through WaitForEvents until the expected count appears. The
 * last test stops and restarts the fixture's server to check what each call gives when the service
 * cannot be reached.
 */
namespace Telbeno.Zalsatia.Services.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Xml.Linq;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.ExceptionHandler;
  using Telbeno.Zalsatia.Helper;
  using Xunit;

  /// <summary>The pin, note, document, user and event jobs of NetworkUserStorageAreaService against the stand-in.</summary>
  [Collection("StandIn")]
  public class UserStorageTests
  {
    private readonly StandInFixture m_standIn;
    /// <summary>
    /// The same shared service instance is used by every test.
    /// </summary>
    private readonly NetworkUserStorageAreaService m_service = NetworkUserStorageAreaService.Current;

    public UserStorageTests(StandInFixture standIn)
    {
      m_standIn = standIn;
    }

    #region Helpers
    /// <summary>
    /// Builds a fully filled pin. Without a citation text, Citation stays null. With one, the
    /// citation gets signal 3 and both a perma and a shep URL. The title is escaped into the URL so
    /// spaces and dots are allowed.
    /// </summary>
    private static PinnedItem NewPin(Guid documentId, string title, string citation = null)
    {
      return new PinnedItem
      {
        DocumentId = documentId,
        DocumentName = "Brief.docx",
        Title = title,
        Description = "about " + title,
        Url = new Uri("http://127.0.0.1:18080/case/" + Uri.EscapeDataString(title)),
        PinDateTime = new DateTime(2026, 12, 1, 9, 30, 0),
        RawText = "raw " + title,
        SearchText = title,
        Citation = citation == null ? null : new ZalsatiaCitation
        {
          CitationUniqueText = citation,
          CitationDisplayText = citation,
          Signal = (CitationSignal)3,
          CitationPermaUrl = new Uri("http://127.0.0.1:18080/cite/1"),
          CitaionShepUrl = new Uri("http://127.0.0.1:18080/shep/1")
        }
      };
    }

    /// <summary>
    /// Each event gets a fresh EventId, so later updates and deletes can target it alone.
    /// </summary>
    private static ZalsatiaEvent NewEvent(Guid documentId, ZalsatiaAction action, ZalsatiaActionParameterType type, string parameter)
    {
      return new ZalsatiaEvent
      {
        EventId = Guid.NewGuid(),
        Arguments = new ZalsatiaEventArguments { ActionPerformed = action, ActionType = type, ActionParameter = parameter, DocumentId = documentId, EventDateTime = DateTime.Now, EventTag = "tag", PinNotes = string.Empty }
      };
    }

    /// <summary>Runs the action with another user signed in, then puts the shipped preferences back.</summary>
    private static void AsUser(string userId, Action action)
    {
      // Plain concatenation, so the folder path is expected to end with a separator.
      string preferencesPath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "Preferences.xml";
      string preferences = File.ReadAllText(preferencesPath);
      // The replace only matches that exact element. If the file holds anything else, it is
      // written back unchanged and the action runs as the usual user.
      File.WriteAllText(preferencesPath, preferences.Replace("<TelbenoUserId>jdoe</TelbenoUserId>", "<TelbenoUserId>" + userId + "</TelbenoUserId>"));
      try
      {
        // ResetPreferences is called after each write so that the user id the service reads
        // follows the file.
        Preferences.Current.ResetPreferences();
        action();
      }
      finally
      {
        // Runs even when the action throws, so a failing assert never leaves another user signed
        // in for later tests.
        File.WriteAllText(preferencesPath, preferences);
        Preferences.Current.ResetPreferences();
      }
    }

    /// <summary>Waits for the asynchronous insert until the document's trail holds the count of events.</summary>
    private XDocument WaitForEvents(Guid documentId, int count)
    {
      XDocument events = null;
      // Up to 100 reads 100 ms apart, about ten seconds. If the count never matches, the last read
      // is returned anyway, so callers check the count themselves.
      for (int attempt = 0; attempt < 100; attempt++)
      {
        events = XDocument.Parse(m_service.GetEventXml(documentId, documentId));
        if (events.Root.Elements("Event").Count() == count)
        {
          break;
        }
        Thread.Sleep(100);
      }
      return events;
    }
    #endregion

    [Fact]
    public void PinsAreStoredListedAndUnpinned()
    {
      Guid documentId = Guid.NewGuid();
      List<PinnedItem> raised = new List<PinnedItem>();
      // The handler is removed after the two pins, so pins from other code add nothing to the
      // list.
      EventHandler<PinAddedEventArgs> handler = (sender, e) => raised.Add(e.Pin);
      m_service.ItemPinned += handler;
      PinnedItem citationPin = NewPin(documentId, "Roe v. Wade", "410 U.S. 113");
      Assert.True(m_service.PinItem(citationPin));
      PinnedItem plainPin = NewPin(documentId, "Judge Marshall");
      Assert.True(m_service.PinItem(plainPin));
      m_service.ItemPinned -= handler;

      // The event hands back the very instances that were pinned, in pin order.
      Assert.Equal(new[] { citationPin, plainPin }, raised);
      Assert.Equal(2, m_service.GetPinCount(documentId, null));
      Collection<PinnedItem> pins = m_service.GetPinnedItems(documentId, null);
      PinnedItem stored = pins.Single(pin => pin.Title == "Roe v. Wade");
      Assert.Equal(documentId, stored.DocumentId);
      // The user id is filled from the preferences file, not from the pin, which never sets it.
      Assert.Equal("jdoe", stored.UserId);
      Assert.Equal("about Roe v. Wade", stored.Description);
      Assert.Equal(citationPin.Url, stored.Url);
      Assert.Equal("410 U.S. 113", stored.Citation.CitationUniqueText);
      Assert.Equal((CitationSignal)3, stored.Citation.Signal);
      Assert.Equal(new Uri("http://127.0.0.1:18080/shep/1"), stored.Citation.CitaionShepUrl);
      // A stored citation comes back marked present, although the pin never set the flag.
      Assert.True(stored.Citation.IsCitationPresent);
      PinnedItem plain = pins.Single(pin => pin.Title == "Judge Marshall");
      // A pin stored without a citation still returns a Citation, with SignalNotFound and no shep
      // URL, so callers need no null check.
      Assert.Equal(CitationSignal.SignalNotFound, plain.Citation.Signal);
      Assert.Null(plain.Citation.CitaionShepUrl);

      // Unpinning uses the stored copy, which carries the PinId the service assigned.
      Assert.True(m_service.UnpinItem(stored));
      Assert.Equal("Judge Marshall", m_service.GetPinnedItems(documentId, null).Single().Title);
      Assert.True(m_service.UnpinAll(documentId, null));
      Assert.Equal(0, m_service.GetPinCount(documentId, null));
    }

    [Fact]
    public void MorePinsThanAPageComeBackWhole()
    {
      Guid documentId = Guid.NewGuid();
      // Seventeen pins are more than one page of the listing, and all of them must come back in
      // pin order.
      for (int i = 0; i < 17; i++)
      {
        m_service.PinItem(NewPin(documentId, "Case " + i));
      }

      Collection<PinnedItem> pins = m_service.GetPinnedItems(documentId, null);

      Assert.Equal(Enumerable.Range(0, 17).Select(i => "Case " + i), pins.Select(pin => pin.Title));

      // Under a Turkish culture the pages are asked for "jım", who holds none of the pins that
      // the count for "JIM" found; both listings still end.
      AsUser("JIM", () =>
      {
        m_service.PinItem(NewPin(documentId, "Case 17"));
        // The listing runs on its own background thread so that a listing that never ends neither
        // blocks the test nor keeps the process alive. The 30-second Join turns a hang into a
        // failed assert.
        Thread listing = new Thread(() =>
        {
          m_service.GetPinnedItems(documentId, null);
          m_service.GetPinnedItems(documentId, null, new Collection<PinnedItem>());
        }) { CurrentCulture = new CultureInfo("tr-TR"), IsBackground = true };
        listing.Start();
        Assert.True(listing.Join(TimeSpan.FromSeconds(30)), "the listing did not end");
      });
    }

    [Fact]
    public void RefreshingWithExistingPinsKeepsTheirChangedSignals()
    {
      Guid documentId = Guid.NewGuid();
      m_service.PinItem(NewPin(documentId, "Roe v. Wade", "410 U.S. 113"));
      m_service.PinItem(NewPin(documentId, "Miranda v. Arizona", "384 U.S. 436"));
      Collection<PinnedItem> existing = m_service.GetPinnedItems(documentId, null);
      // Marks only the local copy, without telling the service.
      existing[0].Citation.HasChanged = true;
      existing[0].Citation.NewSignal = 5;

      // Passing the earlier listing lets the refresh carry over HasChanged and NewSignal by PinId,
      // while the other pin stays unmarked.
      Collection<PinnedItem> refreshed = m_service.GetPinnedItems(documentId, null, existing);

      PinnedItem changed = refreshed.Single(pin => pin.PinId == existing[0].PinId);
      Assert.True(changed.Citation.HasChanged);
      Assert.Equal(5, changed.Citation.NewSignal);
      Assert.False(refreshed.Single(pin => pin.PinId == existing[1].PinId).Citation.HasChanged);
    }

    [Fact]
    public void ANoteIsSavedReadAndDeletedByABlankNote()
    {
      Guid documentId = Guid.NewGuid();
      m_service.PinItem(NewPin(documentId, "Roe v. Wade"));
      // PinId is a string, so it is parsed to a Guid for the note calls.
      Guid pinId = new Guid(m_service.GetPinnedItems(documentId, null).Single().PinId);

      Assert.True(m_service.AddUpdateNote(pinId, "Check the dissent", OfficeAppType.Word));
      Assert.Equal("Check the dissent", m_service.GetNote(pinId));
      Assert.Equal("Check the dissent", m_service.GetPinnedItems(documentId, null).Single().NotesPreview);

      // A note of only spaces still reports success, but it removes the note, so GetNote then
      // gives an empty string.
      Assert.True(m_service.AddUpdateNote(pinId, "  ", OfficeAppType.Word));
      Assert.Equal(string.Empty, m_service.GetNote(pinId));
    }

    [Fact]
    public void DocumentsAndUsersReachTheService()
    {
      Guid document = Guid.NewGuid();
      Guid mail = Guid.NewGuid();

      // Both calls give 0 on success, whether the document comes from Word or Outlook.
      Assert.Equal(0, m_service.AddUpdateDocument(document, "Brief.docx", OfficeAppType.Word));
      Assert.Equal(0, m_service.AddUpdateDocument(mail, "Re: hearing", OfficeAppType.Outlook));
      Assert.Equal(0, m_service.AddUpdateUser("asmith"));

      // The server's output is checked after a pause, since its log lines may not yet be written
      // when the calls return.
      Thread.Sleep(500);
      // The signed-in user comes first. A Word item is logged as "document" and an Outlook item as
      // "email", followed by the name.
      Assert.Contains("TouchZalsatiaDocumentOrEmail jdoe " + document + " document Brief.docx", m_standIn.Output);
      Assert.Contains("TouchZalsatiaDocumentOrEmail jdoe " + mail + " email Re: hearing", m_standIn.Output);
      Assert.Contains("AddZalsatiaUser asmith asmith", m_standIn.Output);
    }

    [Fact]
    public void TheEventTrailIsWrittenReadUpdatedAndDeleted()
    {
      Guid documentId = Guid.NewGuid();
      // The three parameter types are stored differently. Text events keep EventText as Notes.
      // Hyperlink events add Url. Citation events store the citation's display text as
      // ActionParameter, along with its signals and shep URL.
      ZalsatiaEvent init = NewEvent(documentId, ZalsatiaAction.Init, ZalsatiaActionParameterType.text, "open");
      init.Arguments.EventText = "Brief opened";
      ZalsatiaEvent link = NewEvent(documentId, ZalsatiaAction.Navigate, ZalsatiaActionParameterType.hyperLink, "Court site");
      link.Arguments.Url = new Uri("http://127.0.0.1:18080/court");
      ZalsatiaEvent citation = NewEvent(documentId, ZalsatiaAction.Pin, ZalsatiaActionParameterType.citation, "cite");
      citation.Arguments.Signal = 3;
      citation.Arguments.Citation = new ZalsatiaCitation { CitationUniqueText = "1 Zz. 999", CitationDisplayText = "Nobody v. Nothing, 1 Zz. 999", CitationPermaUrl = new Uri("http://127.0.0.1:18080/cite/9"), CitaionShepUrl = new Uri("http://127.0.0.1:18080/shep/9") };

      // Returns true at once; the rows appear later, hence the wait.
      Assert.True(m_service.InsertEventsAsync(new Collection<ZalsatiaEvent> { init, link, citation }, documentId));

      XDocument trail = WaitForEvents(documentId, 3);
      XElement[] events = trail.Root.Elements("Event").ToArray();
      Assert.Equal(3, events.Length);
      Assert.Equal("Brief opened", (string)events[0].Element("Notes"));
      Assert.Equal("Court site", (string)events[1].Element("ActionParameter"));
      Assert.Equal("http://127.0.0.1:18080/court", (string)events[1].Element("Url"));
      Assert.Equal("Nobody v. Nothing, 1 Zz. 999", (string)events[2].Element("ActionParameter"));
      // The single signal 3 is written to both CurrentSignal and OldSignal.
      Assert.Equal(new[] { "3", "3", "http://127.0.0.1:18080/shep/9" }, new[] { "CurrentSignal", "OldSignal", "ShepUrl" }.Select(name => (string)events[2].Element(name)));
      // Returns the id of the document's Init event as a string.
      Assert.Equal(init.EventId.ToString(), m_service.GetInitEvent(documentId));

      // Setting IsDeleted through UpdateEvent hides the event from the active listing but keeps it
      // in the full trail.
      citation.Arguments.IsDeleted = true;
      Assert.Equal(0, m_service.UpdateEvent(citation.EventId, citation.Arguments));
      link.Arguments.PinNotes = "Court closed";
      Assert.Equal(0, m_service.UpdateEvent(link.EventId, link.Arguments));
      XDocument active = XDocument.Parse(m_service.GetActiveEventXml(documentId));
      // Only Init and Navigate remain active, and the last one carries the updated note.
      Assert.Equal(new[] { "Init", "Navigate" }, active.Descendants("ActionPerformed").Select(e => e.Value));
      Assert.Equal("Court closed", (string)active.Root.Elements("Event").Last().Element("Notes"));

      Assert.Equal(0, m_service.DeleteEvent(link.EventId));
      // Three events less the deleted link leaves two: Init and the citation event that was only
      // marked deleted.
      Assert.Equal(2, WaitForEvents(documentId, 2).Root.Elements("Event").Count());
      // Removes every event of the document, including the one marked deleted.
      Assert.Equal(0, m_service.DeleteEvents(documentId));
      Assert.Empty(WaitForEvents(documentId, 0).Root.Elements("Event"));
    }

    [Fact]
    public void EventsAreDeletedInBatchesAndForTheWholeUser()
    {
      Guid documentId = Guid.NewGuid();
      // Twenty-five events, so the batch delete below covers 23 ids at once.
      Collection<ZalsatiaEvent> events = new Collection<ZalsatiaEvent>(Enumerable.Range(0, 25).Select(i => NewEvent(documentId, ZalsatiaAction.Navigate, ZalsatiaActionParameterType.text, "step " + i)).ToList());
      m_service.InsertEventsAsync(events, documentId);
      WaitForEvents(documentId, 25);

      // Skipping the first two keeps steps 0 and 1, the only parameters left afterwards.
      Assert.True(m_service.DeleteEventsInBatch(new Collection<string>(events.Skip(2).Select(e => e.EventId.ToString()).ToList())));
      Assert.Equal(new[] { "step 0", "step 1" }, WaitForEvents(documentId, 2).Descendants("ActionParameter").Select(e => e.Value));

      // Removes all events of the signed-in user, so this document's trail empties too.
      Assert.Equal(0, m_service.DeleteUserEvents());
      Assert.Empty(WaitForEvents(documentId, 0).Root.Elements("Event"));
    }

    [Fact]
    public void FailuresGiveTheDocumentedResults()
    {
      Guid documentId = Guid.NewGuid();
      // An empty batch gives false. This runs while the server is still up.
      Assert.False(m_service.DeleteEventsInBatch(new Collection<string>()));

      // With the server down, each call shows its own failure result: -1, an exception, or null.
      m_standIn.Stop();
      try
      {
        Assert.Equal(-1, m_service.GetPinCount(documentId, null));
        Assert.Throws<TelbenoServiceException>(() => m_service.DeleteEventsInBatch(new Collection<string> { "id" }));
        Assert.Null(CitationServiceClient.Instance.GetCitations(new Dictionary<string, string> { { "first", "Roe v. Wade" } }));
      }
      finally
      {
        // Restarts the server even if an assert failed, so the later tests in the collection still
        // have a server.
        m_standIn.Start();
      }

      m_service.PinItem(NewPin(documentId, "Roe v. Wade"));
      // Another user sees none of this document's pins, and the count is 0, not the -1 of a failed
      // call.
      AsUser("None", () =>
      {
        Assert.Empty(m_service.GetPinnedItems(documentId, null));
        Assert.Equal(0, m_service.GetPinCount(documentId, null));
      });
    }
  }
}
