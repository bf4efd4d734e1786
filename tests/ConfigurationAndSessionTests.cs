/*
 * Tests the shared ServiceClient against local services provided by StandInFixture: configuration
 * with its version notice, a server that only returns errors, preferences, sign-in cookies with
 * cited documents, and deliveries. The Collection attribute groups these tests with others using
 * the fixture so they do not run in parallel. ServiceClient.Current and the configuration are
 * process-wide. Tests that change them either work inside WhileConfigIsRetrieved or restore them
 * in finally blocks.
 */
namespace Telbeno.Zalsatia.Services.Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Reflection;
  using System.Threading;
  using System.Windows.Threading;
  using System.Xml.Linq;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.ExceptionHandler;
  using Telbeno.Zalsatia.Helper;
  using Telbeno.Zalsatia.Versioning;
  using Xunit;

  /// <summary>Configuration and version notice, sign-in, cited documents, preferences and deliveries against the stand-in.</summary>
  [Collection("StandIn")]
  public class ConfigurationAndSessionTests
  {
    /// <summary>
    /// Delivery URL prefix; each test appends the id it asks for.
    /// </summary>
    private const string Delivery = "http://127.0.0.1:18080/delivery?doc=";

    private readonly StandInFixture m_standIn;
    private readonly ServiceClient m_client = ServiceClient.Current;
    /// <summary>
    /// File names are appended directly to this path, so it must end with a separator.
    /// </summary>
    private readonly string m_userFolder = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath;

    public ConfigurationAndSessionTests(StandInFixture standIn)
    {
      m_standIn = standIn;
    }

    [Fact]
    public void RetrieveConfigStoresTheNewConfigurationAndShowsTheMandatoryNotice()
    {
      XDocument received = null;
      // The event passes the new configuration as object, so the handler casts it back to
      // XDocument.
      Action<object> handler = document => received = (XDocument)document;
      m_client.GotNewConfigurationEventHandler += handler;

      // WhileConfigIsRetrieved runs the body and returns the notice texts shown while it ran.
      List<string> messages = m_standIn.WhileConfigIsRetrieved(() =>
      {
        m_client.RetrieveConfig(VCMCaller.StartupVcmCaller);

        Assert.Equal("101", m_client.ConfigId);
        Assert.Equal("101", (string)XElement.Load(m_userFolder + "Config.xml").Attribute("Id"));
        Assert.Equal("101", (string)received.Root.Attribute("Id"));
        Assert.Equal("R0lGODlhAgACAIAAAAAAAP///ywAAAAAAgACAAACAoRRADs=", m_client.GetStringEncodedImage("alert"));
        // An image id absent from the configuration gives null rather than throwing.
        Assert.Null(m_client.GetStringEncodedImage("note"));
        Assert.Equal("2", (string)XElement.Load(m_userFolder + "VersionData.xml").Element("versionupdate").Attribute("status"));
        Assert.Equal(VersionStatus.Mandatory, VersionManager.Current.CurrentStatus);

        // The second retrieval loads the same frequency (1 s) and starts the timer, whose tick
        // shows the notice again.
        m_client.RetrieveConfig(VCMCaller.VsftVcmCaller);
        // PushFrame runs the dispatcher loop until the stop timer clears Continue after 1.6 s,
        // long enough for the 1 s configuration timer to tick at least once.
        DispatcherFrame frame = new DispatcherFrame();
        DispatcherTimer stop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        stop.Tick += (sender, e) => frame.Continue = false;
        stop.Start();
        Dispatcher.PushFrame(frame);
        stop.Stop();
      });
      // Unsubscribing matters because the client is shared with the other tests.
      m_client.GotNewConfigurationEventHandler -= handler;

      Assert.True(messages.Count >= 3, "the notice was shown " + messages.Count + " times");
      Assert.All(messages, message => Assert.Equal("This version stops working on 2027-01-31. Please install the update.", message));
      // Once WhileConfigIsRetrieved has returned, ConfigId reads "100" again.
      Assert.Equal("100", m_client.ConfigId);
    }

    [Fact]
    public void AVcmAnswerThatIsNotXmlIsAConnectionError()
    {
      m_standIn.WhileConfigIsRetrieved(() =>
      {
        string versionConfigPath = m_userFolder + "VersionConfig.xml";
        // The change is made inside WhileConfigIsRetrieved; the assertion below shows Config.xml
        // still holding id 100 after the failure.
        File.WriteAllText(versionConfigPath, File.ReadAllText(versionConfigPath).Replace(">ZALSATIA<", ">OTHER<"));

        Assert.Throws<TelbenoServiceException>(() => m_client.RetrieveConfig(VCMCaller.StartupVcmCaller));
        Assert.Equal("100", (string)XElement.Load(m_userFolder + "Config.xml").Attribute("Id"));
      });
    }

    [Fact]
    public void AStartupRetrievalThatMeetsServerErrorsAsksTwice()
    {
      // In the stand-in's place, a VCM that answers each request with a server error and stops
      // listening after ten.
      int requests = 0;
      // The fixture's server is stopped so this listener can take over the same prefix, and
      // restarted in finally for the tests that follow.
      m_standIn.Stop();
      HttpListener vcm = new HttpListener();
      vcm.Prefixes.Add("http://127.0.0.1:18080/vcm/");
      vcm.Start();
      new Thread(() =>
      {
        try
        {
          // The counter counts every request answered with 500; the listener stops after ten.
          for (; requests < 10; requests++)
          {
            HttpListenerResponse response = vcm.GetContext().Response;
            response.StatusCode = 500;
            response.Close();
          }
          vcm.Stop();
        }
        catch (HttpListenerException)
        {
        }
      }) { IsBackground = true }.Start();
      try
      {
        m_standIn.WhileConfigIsRetrieved(() => m_client.RetrieveConfig(VCMCaller.StartupVcmCaller));
      }
      finally
      {
        // Closing the listener makes a pending GetContext throw HttpListenerException, which the
        // thread swallows so it ends quietly.
        vcm.Close();
        m_standIn.Start();
      }

      // A startup retrieval asks exactly twice before giving up, well under the ten the server
      // would answer.
      Assert.Equal(2, requests);
    }

    [Fact]
    public void PreferencesNeedTheCurrentConfigurationId()
    {
      const string location = "http://127.0.0.1:18080/lsa/preferences?user=jdoe";
      // Without a retrieved configuration the preferences call throws, so it is repeated inside
      // WhileConfigIsRetrieved.
      Assert.Throws<TelbenoServiceException>(() => m_client.GetPreferencesFromTelbeno(location));

      string preferences = null;
      m_standIn.WhileConfigIsRetrieved(() =>
      {
        m_client.RetrieveConfig(VCMCaller.StartupVcmCaller);
        preferences = m_client.GetPreferencesFromTelbeno(location);
      });

      Assert.Equal(new[] { "cases", "judges" }, XElement.Parse(preferences).Descendants("Feature").Select(feature => (string)feature.Attribute("value")));
    }

    [Fact]
    public void SignInLetsCitedDocumentsBeFetched()
    {
      m_client.SetSignInSettings();

      CookieCollection cookies = CookieHelper.GetUriCookieContainer(null).GetCookies(new Uri("http://127.0.0.1:18080/"));
      // Assert.Superset passes when the cookies include all nine names; extra cookies are allowed.
      Assert.Superset(new HashSet<string> { "PC", "AA", "KPI", "LNAUTH", "LNAUTHZ", "TC", "lnclient", "GS", "IT" }, new HashSet<string>(cookies.Cast<Cookie>().Select(cookie => cookie.Name)));
      Dictionary<string, string> documents = m_client.GetCitedDocuments(new Dictionary<string, string> { { "first", "Roe" }, { "second", "Marbury" }, { "third", "Miranda v. Arizona" } });

      // The third key is absent, showing that a lookup finding no document leaves its key out
      // instead of mapping it to empty text.
      Assert.Equal(new[] { "first", "second" }, documents.Keys.OrderBy(key => key));
      Assert.Contains("held that the Constitution protects a right to privacy", documents["first"]);
      Assert.Contains("judicial review & the duty of the courts", documents["second"]);

      // A connection limit that is not a number fails before any request is queued.
      XDocument settings = (XDocument)typeof(TelbenoConfiguration).GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TelbenoConfiguration.TelbenoConfigurationInstance);
      // The configuration's private m_settings is changed through reflection and restored to "10"
      // in finally, since later tests share the instance.
      XElement limit = settings.Descendants("add").Single(add => (string)add.Attribute("key") == "DefaultConnectionLimit");
      limit.SetAttributeValue("value", "ten");
      try
      {
        // A limit that is not a number gives an empty result rather than an exception.
        Assert.Empty(m_client.GetCitedDocuments(new Dictionary<string, string> { { "first", "Roe" } }));
      }
      finally
      {
        limit.SetAttributeValue("value", "10");
      }
    }

    [Fact]
    public void DeliveriesArePolledPostedAndDownloaded()
    {
      m_client.SetSignInSettings();
      Assert.Contains("</refreshURL>", m_client.GetDeliveryXml(Delivery + "Miranda"));

      XElement delivery = XElement.Parse(m_client.PollForDownloadUrl(Uri.EscapeDataString(Delivery + "410 U.S. 113")));
      Assert.Equal("Read before trial", (string)XElement.Parse(m_client.PostDeliveryUrl(Delivery + "410", "Read before trial")).Element("note"));

      // GetTempFileName creates an empty file that the download then overwrites.
      string file = Path.GetTempFileName();
      Assert.True(ServiceClient.DownloadDeliveryUrlFile(file, Uri.EscapeDataString((string)delivery.Element("downloadURL"))));
      Assert.StartsWith("Roe v. Wade, 410 U.S. 113 (1973)", File.ReadAllText(file));
      File.Delete(file);
      // A string that is not a URL makes the download return false.
      Assert.False(ServiceClient.DownloadDeliveryUrlFile(file, "not a url"));
    }
  }
}
