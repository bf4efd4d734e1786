/*
 * Acts as the single client through which callers reach remote services and the local
 * configuration files. Construction derives LmoVersion from the assembly, loads Config.xml, and
 * reads the VCM URI and the stored ETag; those values are then stamped onto outgoing requests.
 * GetContextBasedData routes a search text by page id to a request manager or a templated HTTP GET
 * and keeps the Data nodes of the reply, while Analyze turns a combined reply into citations,
 * entities and cite contexts. RetrieveConfig pulls configuration through VCMMgr, saves it and
 * raises GotNewConfigurationEventHandler, and HttpGet calls it to refresh a rejected config id.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Telbeno.Zalsatia.Common;
using Telbeno.Zalsatia.Logger;
using Telbeno.Zalsatia.Helper;
using Telbeno.Zalsatia.ClientProxy;
using Telbeno.Zalsatia.Versioning;
using Telbeno.Zalsatia.ExceptionHandler;
using System.ComponentModel;
using System.Timers;
using System.Net.NetworkInformation;
using System.ServiceModel;
using LN.LMO.LNI.Shared.Contracts.Data;
using System.Windows.Forms;
using System.Threading;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Globalization;
using System.Configuration;
using WdStoryType = Microsoft.Office.Interop.Word.WdStoryType;
using System.Text.RegularExpressions;
using Telbeno.Zalsatia.Services.Properties;
using LmoCitation = Telbeno.Zalsatia.Common.ZalsatiaCitation;

namespace Telbeno.Zalsatia.Services
{
    /// <summary>
    /// Only the instance in the static field below exists, built by the private constructor during
    /// type initialization; since that constructor reads Config.xml and CommonClientData.xml, a
    /// missing or unreadable file surfaces on first use of the type as a
    /// TypeInitializationException wrapping the original exception.
    /// </summary>
    public class ServiceClient : IServiceClient, IDisposable
    {
        #region ServiceClient Singletons
        /// <summary>
        /// This class is a singleton class. To retrieve an object of the class use ServiceClient.Current;
        /// </summary>
        internal static readonly ServiceClient instance = new ServiceClient();
        /// <summary>
        /// Every caller gets the same object, so fields such as m_citationDocuments,
        /// m_contextDocument and the cached cookies are shared by all callers and threads that use
        /// it.
        /// </summary>
        public static ServiceClient Current
        {
            get
            {
                return instance;
            }
        }
        #endregion


        #region Private Variables

        /// <summary>
        /// Holds the configuration read from Config.xml or received from VCM; BuildCitations needs
        /// its Page elements with Id case and report, PopulateImageCache reads its Image elements,
        /// and ReadVersionDataFromVersionDataXml copies its root configuration element.
        /// </summary>
        private XDocument m_configDocument;
        private XDocument m_contextDocument;
        /// <summary>
        /// Null until CheckIfConfigHasUpdated runs, then true when the last VCM reply carried at
        /// least one configuration element.
        /// </summary>
        private bool? m_configUpdated;
        /// <summary>
        /// Id attribute of the single configuration element; every failed read or parse of the
        /// configuration sets it back to "0". It is formatted into the DataServerUri template and
        /// added as the configid parameter when HttpGet retries.
        /// </summary>
        private string m_configId = "0";
        /// <summary>
        /// Tag sent with each VCM request; starts at "0", is loaded from CommonClientData.xml in
        /// the constructor, and RetrieveConfig can set it back to "0" before its single retry.
        /// </summary>
        private string m_ETagId = "0";
        /// <summary>
        /// Set once in the constructor and appended as lmoversion to HttpGet and HttpPost requests;
        /// GetVcmUri also formats it into the VCM URL.
        /// </summary>
        private string m_LmoVersion;
        /// <summary>
        /// Built by plain concatenation, so TelbenoUserFolderPath has to end with a directory
        /// separator for the file to sit inside that folder; UpdateETagToFile and ReadETagFromFile
        /// both use this path.
        /// </summary>
        private string m_CommonClientDataFilePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "CommonClientData.xml";

        /// <summary>
        /// Stays null when VersionConfig.xml is absent, because GetVcmUri returns early in that
        /// case.
        /// </summary>
        private Uri m_VcmUri = null;
        /// <summary>
        /// Created here but started only on the first HttpPost; each Elapsed tick sets
        /// m_shouldGetJSessionData so the next post refreshes the auth cookies.
        /// </summary>
        private System.Timers.Timer m_jSessionTimer = new System.Timers.Timer();
        /// <summary>
        /// Guards the one-time setup in HttpPost so the Elapsed handler is attached and the timer
        /// started only once.
        /// </summary>
        private bool m_jSessionTimerInitialized = false;
        /// <summary>
        /// Starts true so the first HttpPost calls AuthenticateCookie; RefreshForAuth clears it and
        /// the timer sets it again.
        /// </summary>
        private bool m_shouldGetJSessionData = true;
        private bool m_disposed = false;
        /// <summary>
        /// Snapshot of auth cookies taken by RefreshForAuth; ExecuteHttpPost copies it into a new
        /// container for each POST and sends no cookies while it is null or empty.
        /// </summary>
        private System.Net.CookieCollection m_cookieCollection = null;
        /// <summary>
        /// Static so the static CheckSession and SetSession can set it; GetCitedDocuments reads it
        /// to decide whether a browser sign-in is needed first.
        /// </summary>
        private static bool ActiveSession { get; set; }
        /// <summary>
        /// Replaced with a new dictionary at the start of each GetCitedDocuments call; worker
        /// threads add to it while holding a lock on the dictionary object itself, and the same
        /// reference is returned to the caller.
        /// </summary>
        private Dictionary<string, string> m_citationDocuments = null;
        /// <summary>
        /// Milliseconds each ThreadProc worker sleeps after a response arrives and before reading
        /// its body; loaded from TargetServerResponseTime in GetCitedDocuments and 0 before the
        /// first call.
        /// </summary>
        private int TargetServerResponseTime = 0;

        #endregion

        #region Properties

        /// <summary>
        /// The setter swaps the document only; m_configId and the image cache keep the values
        /// derived from the previous document.
        /// </summary>
        public XDocument ConfigurationDocument
        {
            get
            {
                return m_configDocument;
            }
            set
            {
                m_configDocument = value;
            }
        }

        /// <summary>
        /// Returns the id of the loaded configuration, or "0" after a failed read.
        /// </summary>
        public string ConfigId
        {
            get
            {
                return m_configId;
            }
        }

        /// <summary>
        /// Returns the tag last read from disk, or the "0" that RetrieveConfig sets before its
        /// retry.
        /// </summary>
        public string ETagId
        {
            get
            {
                return m_ETagId;
            }
        }

        public string LmoVersion
        {
            get
            {
                return m_LmoVersion;
            }
        }

        public Uri VcmUri
        {
            get
            {
                return m_VcmUri;
            }
        }

        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// This class is a singleton class. To retrieve an object of the class use ServiceClient.Current;
        /// </summary>
        private ServiceClient()
        {
            // Version of the executing assembly, that is of this class's own assembly rather than
            // of any caller.
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            m_LmoVersion = string.Format(CultureInfo.CurrentCulture, "{0}.{1}.{2}{3}", version.Major, version.Minor, version.Build, version.Revision);
            // Loads Config.xml first so m_configId and the image cache are ready; a failure here
            // throws out of the constructor.
            LoadUITemplate();
            // Runs after m_LmoVersion is set because the VCM URL template is formatted with it.
            GetVcmUri();
            // Loads the saved ETag so the first VCM request can send it instead of "0".
            ReadETagFromFile();
        }

        /// <summary>
        /// Sets ActiveSession to true only when the cookies stored for the CookieDomainUrl value
        /// carry all nine listed name fragments. The cookie names are joined with no separator and
        /// each fragment is tested with Contains, so the test is a substring search over the joined
        /// text rather than an exact name match; for instance a single cookie named LNAUTHZ
        /// satisfies both the LNAUTH and the LNAUTHZ test.
        /// </summary>
        private static void CheckSession()
        {
            try
            {
                // Cleared first so that a missing container, a missing cookie or either caught
                // exception all leave the session marked inactive.
                ActiveSession = false;
                Uri uri = new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("CookieDomainUrl"));
                CookieContainer _cookieContainer = CookieHelper.GetUriCookieContainer(uri);
                if (_cookieContainer != null)
                {
                    CookieCollection _actualcookieCollection = _cookieContainer.GetCookies(uri);
                    StringBuilder cookieNames = new StringBuilder();
                    foreach (Cookie cookie in _actualcookieCollection)
                    {
                        cookieNames.Append(cookie.Name);
                    }

                    string cookieListString = cookieNames.ToString();
                    if (cookieListString.Contains("PC") &&
                        cookieListString.Contains("AA") &&
                        cookieListString.Contains("KPI") &&
                        cookieListString.Contains("LNAUTH") &&
                        cookieListString.Contains("LNAUTHZ") &&
                        cookieListString.Contains("TC") &&
                        cookieListString.Contains("lnclient") &&
                        cookieListString.Contains("GS") &&
                        cookieListString.Contains("IT"))
                    {
                        ActiveSession = true;
                    }
                }
            }
            catch (CookieException ex)
            {
                // Only cookie and URI format errors are caught; any other exception propagates out
                // of GetCitedDocuments, which calls this outside its try block.
                AddInTrace.WriteException(ex);
                AddInTrace.WriteLine("CheckSignInStatus....Returning false CookieException");
                return;
            }
            catch (UriFormatException ex)
            {
                AddInTrace.WriteException(ex);
                AddInTrace.WriteLine("CheckSignInStatus....Returning false UriFormatException");
                return;
            }
        }
        /// <summary>
        /// Loads the sign-in settings URL, with the VersionParameter value and the
        /// VersionInformation app setting appended, in an off-screen WebBrowser, then marks the
        /// session active without re-reading the cookies. WebBrowser is an ActiveX control, so this
        /// has to run on an STA thread.
        /// </summary>
        private static void SetSession()
        {
            using (WebBrowser webBrowser = new WebBrowser())
            {
                string versionInfo = ConfigurationManager.AppSettings["VersionInformation"];
                string debugVersionInfo = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("VersionParameter") + versionInfo;
                webBrowser.Navigate(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("SignInSettings") + debugVersionInfo));
                // Application.DoEvents pumps messages so the navigation can progress on this same
                // thread; the loop has no time limit and returns only once ReadyState is Complete.
                while (webBrowser.ReadyState != WebBrowserReadyState.Complete)
                    Application.DoEvents();
                AddInTrace.WriteLine("New Session with LDC is setup.");
                ActiveSession = true;
            }
        }

        /// <summary>
        /// Finalizer path: Dispose(false) releases nothing and only sets m_disposed.
        /// </summary>
        ~ServiceClient()
        {
            Dispose(false);
        }

        #endregion

        #region Methods
        /// <summary>
        /// Thread-pool worker for one citation: it GETs state.strUrl with the stored cookies,
        /// stores the body in m_citationDocuments under state.citation, and always signals
        /// state.evtReset in the finally block so GetCitedDocuments can stop waiting. A second
        /// attempt is made only when the first threw; that attempt leaves automatic redirects at
        /// the request default and stores the body without HTML-decoding it.
        /// </summary>
        private void ThreadProc(Object stateInfo)
        {
            ThreadStateInfo state = stateInfo as ThreadStateInfo;
            string url = state.strUrl;
            // Set true on success and also for a malformed URL, so the retry block below runs only
            // after an exception in the first attempt.
            Boolean requestCompleted = false;

            try
            {
                if (url.IsUri())
                {

                    HttpWebRequest req = System.Net.WebRequest.Create(url) as HttpWebRequest;
                    req.Method = "GET";
                    req.AllowAutoRedirect = true;
                    // Arguments are total capacity, per-domain capacity and maximum cookie size in
                    // bytes; AddCookies then fills it with the cookies stored for CookieDomainUrl.
                    req.CookieContainer = new CookieContainer(200, 200, 4096);
                    string urlkey = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("CookieDomainUrl");
                    AddCookies(req, urlkey);
                    HttpWebResponse httpWebResponse = req.GetResponse() as HttpWebResponse;
                    // Pauses for TargetServerResponseTime milliseconds after the response headers
                    // arrive and before the body is read.
                    Thread.Sleep(TargetServerResponseTime);
                    using (Stream responseStream = httpWebResponse.GetResponseStream())
                    {
                        StreamReader responseReader = new StreamReader(responseStream, Encoding.UTF8);

                        // HTML entities in the body are decoded before storage, e.g. &amp; becomes
                        // &.
                        var response = WebUtility.HtmlDecode(responseReader.ReadToEnd());
                        AddInTrace.WriteLine("CHECKQUOTES:Document fetched for searchterm:" + state.citation);

                        // Dictionary is not thread-safe, so every worker adds under this lock;
                        // keys come from the caller's dictionary keys, so each worker uses a
                        // distinct key.
                        lock (m_citationDocuments)
                        {
                            m_citationDocuments.Add(state.citation, response);
                        }

                    }
                    httpWebResponse.Close();
                    requestCompleted = true;
                }
                else
                {
                    // A malformed URL counts as completed so no second attempt is made; that
                    // citation simply gets no entry.
                    requestCompleted = true;
                    AddInTrace.WriteLine("CHECKQUOTES :In GetCitedDocuments URL not well formed " + url);
                }
            }
            catch (WebException webex)
            {
                AddInTrace.WriteException(webex);
            }
            catch (UriFormatException uriex)
            {
                AddInTrace.WriteException(uriex);
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
            }

            try
            {

                if (!requestCompleted)
                {
                    if (url.IsUri())
                    {
                        HttpWebRequest req = System.Net.WebRequest.Create(url) as HttpWebRequest;
                        req.Method = "GET";
                        req.CookieContainer = new CookieContainer(200, 200, 4096);
                        string urlkey = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("CookieDomainUrl");
                        AddCookies(req, urlkey);
                        HttpWebResponse httpWebResponse = req.GetResponse() as HttpWebResponse;
                        Thread.Sleep(TargetServerResponseTime);
                        using (Stream responseStream = httpWebResponse.GetResponseStream())
                        {
                            StreamReader responseReader = new StreamReader(responseStream, Encoding.UTF8);
                            // Unlike the first attempt, this body is stored as received, without
                            // HTML decoding.
                            var response = responseReader.ReadToEnd();
                            AddInTrace.WriteLine("CHECKQUOTES :On Second Attempt document fetched for searchterm:" + state.citation);
                            lock (m_citationDocuments)
                            {
                                m_citationDocuments.Add(state.citation, response);
                            }
                        }
                        httpWebResponse.Close();
                    }
                    else
                    {
                        AddInTrace.WriteLine("CHECKQUOTES :In GetCitedDocuments URL not well formed" + url);
                    }
                }
            }
            catch (WebException webex)
            {
                AddInTrace.WriteException(webex);
            }
            catch (UriFormatException uriex)
            {
                AddInTrace.WriteException(uriex);
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
            }
            finally
            {
                // Runs on every path through the two try blocks, including failures, because
                // GetCitedDocuments waits on this event with no timeout.
                state.evtReset.Set();
            }
        }

        /// <summary>
        /// Returns the body fetched by HttpGet, so the lmoversion parameter and HttpGet's single
        /// config-id retry apply here too.
        /// </summary>
        public string GetPreferencesFromTelbeno(string telbenoLocation)
        {
            try
            {
                return HttpGet(telbenoLocation);
            }
            catch (WebException webEx)
            {
                string status = webEx.Status.ToString();
                throw new TelbenoServiceException("Web Exception (" + status + ") occurred while posting to web service.", webEx);
            }
        }

        /// <summary>
        /// Fetches one document per entry of citationSearchTerms in parallel and returns them keyed
        /// by citation; each value is a search term substituted into the getDocumentUrlTemplate
        /// value. The method blocks until every queued worker has signalled, so all fetches have
        /// finished when it returns, and entries whose fetch failed are simply absent.
        /// </summary>
        public Dictionary<string, string> GetCitedDocuments(Dictionary<string, string> citationSearchTerms)
        {
            // A new dictionary per call, so results of an earlier call are not mixed in; a null
            // input or a blank template returns it empty.
            m_citationDocuments = new Dictionary<string, string>();
            if (citationSearchTerms == null)
            {
                return m_citationDocuments;
            }

            AddInTrace.WriteLine("CHECKQUOTES :Checking Session");
            // Checks the stored cookies and, if the session is not active, opens one through the
            // hidden browser before any request is queued.
            ServiceClient.CheckSession();

            if (ActiveSession == false)
            {
                AddInTrace.WriteLine("CHECKQUOTES :Setting new Session with LDC");
                ServiceClient.SetSession();
            }
            AddInTrace.WriteLine("CHECKQUOTES :Active Session :" + ActiveSession.ToString());

            AddInTrace.WriteLine("CHECKQUOTES :CheckQuotes fetching documents for " + citationSearchTerms.Count + " searchterms");
            // The template is a composite format string whose {0} receives the search term.
            string strBaseUrl = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("getDocumentUrlTemplate");
            strBaseUrl = strBaseUrl.Trim();

            if (string.IsNullOrEmpty(strBaseUrl))
            {
                return m_citationDocuments;
            }

            int Counter = citationSearchTerms.Count();
            // One event per search term; a slot stays null if an exception stops queuing before
            // reaching it.
            ManualResetEvent[] _doneEvents = new ManualResetEvent[Counter];
            
            try
            {
                // The connection limit is capped at the number of search terms, e.g. a configured
                // 10 with 4 terms gives 4. A missing value converts to 0, and an empty dictionary
                // also gives 0; DefaultConnectionLimit rejects 0 with ArgumentOutOfRangeException,
                // which the catch below logs before the empty dictionary is returned.
                int defaultconnectionlimit = Convert.ToInt32(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("DefaultConnectionLimit"));
                if (defaultconnectionlimit > Counter)
                {
                    defaultconnectionlimit = Counter;
                }
                // These ServicePointManager settings are process-wide and stay in effect after
                // this call; HttpPost later sets the limit to 100.
                ServicePointManager.DefaultConnectionLimit = defaultconnectionlimit;
                // The idle time is in milliseconds.
                ServicePointManager.MaxServicePointIdleTime = Convert.ToInt32(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("MaxServicePointIdleTime"));
                TargetServerResponseTime = Convert.ToInt32(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("TargetServerResponseTime"));
                int minWorkerThreads, minCompletionPortThreads;
                ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
                // Raises the minimum worker threads to the number of terms so all workers can
                // start at once instead of waiting for the pool to grow; the completion-port
                // minimum is kept, and the new minimum is not restored afterwards.
                ThreadPool.SetMinThreads(Counter, minCompletionPortThreads);
                int evtCounter = 0;

                foreach (KeyValuePair<string, string> entitySearchterm in citationSearchTerms)
                {
                    // An empty search term is only logged; its request is still queued with an
                    // empty value in the URL.
                    if (string.IsNullOrEmpty(entitySearchterm.Value))
                    {
                        AddInTrace.WriteLine("CHECKQUOTES :searchterm passed is empty string");
                    }
                    var stateInfo = new ThreadStateInfo();
                    _doneEvents[evtCounter] = new ManualResetEvent(false);
                    stateInfo.evtReset = _doneEvents[evtCounter];
                    stateInfo.citation = entitySearchterm.Key;
                    // The term is inserted as given, without URL encoding; e.g. a template ending
                    // in ?q={0} and the term abc give a URL ending in ?q=abc.
                    stateInfo.strUrl = string.Format(strBaseUrl, entitySearchterm.Value);
                    AddInTrace.WriteLine("CHECKQUOTES :Document request for searchterm:" + entitySearchterm.Value + " queued");

                    // QueueUserWorkItem returns at once; results arrive through
                    // m_citationDocuments and the event signals.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc), stateInfo);
                    evtCounter++;
                   
                }

            }
            catch (InvalidCastException ex)
            {
                AddInTrace.WriteException(ex);
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
            }
            finally
            {
                foreach (var item in _doneEvents)
                {
                    // An event is null when a failure came before its request was queued.
                    if (item != null)
                    {
                        // WaitOne blocks with no timeout until the worker's finally block calls
                        // Set; Close then releases the event handle.
                        item.WaitOne();
                        item.Close();
                    }
                }
            }
            if (m_citationDocuments != null)
            {
                AddInTrace.WriteLine("CHECKQUOTES :Number of Documents fetched =" + m_citationDocuments.Count);
            }

            return m_citationDocuments;
        }

        /// <summary>
        /// Builds the instrumentation data sent along with a service request.
        /// </summary>
        /// <param name="classType">The kind of request.</param>
        /// <returns></returns>
        private static InstrumentationDataRequest populateInstrumentationData(string classType)
        {
            // The request is filled from an InstrumentationData prepared for the function that
            // matches classType.
            InstrumentationDataRequest instrumentationRequest = new InstrumentationDataRequest();
            InstrumentationData instrumentationData = new InstrumentationData();
            // Only the five listed kinds are mapped; any other value keeps a default
            // InstrumentationData, whose default field values are then copied into the request.
            switch (classType)
            {
                case "background":
                    instrumentationData = InstrumentationHelper.PrepareInstrumentationData(InstrumentationFunctionality.reload.ToString(), null, OfficeAppType.Word.ToString(), null);
                    break;
                case "search":
                    instrumentationData = InstrumentationHelper.PrepareInstrumentationData(InstrumentationFunctionality.search.ToString(), null, OfficeAppType.Word.ToString(), null);
                    break;
                case "suggest":
                    instrumentationData = InstrumentationHelper.PrepareInstrumentationData(InstrumentationFunctionality.suggest.ToString(), null, OfficeAppType.Word.ToString(), null);
                    break;
                case "formsprecedents":
                    instrumentationData = InstrumentationHelper.PrepareInstrumentationData(InstrumentationFunctionality.formsprecedents.ToString(), null, OfficeAppType.Word.ToString(), null);
                    break;
                case "vcm":
                    instrumentationData = InstrumentationHelper.PrepareInstrumentationData(InstrumentationFunctionality.vcm.ToString(), null, OfficeAppType.Word.ToString(), null);
                    break;
                default:
                    break;
            }
            // Copies each field of the data object into the request type one by one.
            instrumentationRequest.Functionality = instrumentationData.Functionality;
            instrumentationRequest.Category = instrumentationData.Category;
            instrumentationRequest.UserId = instrumentationData.UserId;
            instrumentationRequest.Timestamp = instrumentationData.Timestamp;
            instrumentationRequest.AppType = instrumentationData.AppType;
            instrumentationRequest.LmoVersion = instrumentationData.LmoVersion;
            instrumentationRequest.Details = instrumentationData.Details;
            instrumentationRequest.LNGUID = instrumentationData.LNGUID;
            instrumentationRequest.HostName = instrumentationData.HostName;
            instrumentationRequest.Resource = instrumentationData.Resource;
            instrumentationRequest.Ip = instrumentationData.Ip;
            instrumentationRequest.OS = instrumentationData.OS;
            instrumentationRequest.Timezone = instrumentationData.Timezone;
            instrumentationRequest.ScreenResolution = instrumentationData.ScreenResolution;
            return instrumentationRequest;
        }

        /// <summary>
        /// Gets the context based data.
        /// </summary>
        /// <param name="searchText">The search text.</param>
        /// <param name="jurisdictionId">The jurisdiction id.</param>
        /// <param name="appId">The app id.</param>
        /// <param name="page">The page.</param>
        /// <param name="additionalParameters">The additional parameters.</param>
        /// <returns></returns>
        /// <exception cref="TelbenoServiceException"></exception>
        public XDocument GetContextBasedData(string searchText, string jurisdictionId, string appId, string page, string additionalParameters)
        {
            // Routes searchText by page: 1 to suggest, the 2 variants to search, 3 and
            // FormsPrecedents to precedents, entity kinds and case to background, anything
            // containing report to a report lookup, and every other page to a templated HTTP GET.
            // The XML reply is reduced to its Data nodes, stored in m_contextDocument and
            // returned; an empty reply stores and returns null.
            string result = "";
            try
            {
                // Null or empty search text returns null at once, before any request and without
                // touching m_contextDocument.
                if (string.IsNullOrEmpty(searchText))
                {
                    return null;
                }
                if (searchText != null)
                {
                    // Vertical tab (\x000B) becomes a newline, and carriage returns and bell
                    // characters (\a) are removed, e.g. "a\r\n\ab" becomes "a\nb".
                    searchText = searchText.Replace('\x000B', '\n');
                    searchText = searchText.Replace("\r", "");
                    searchText = searchText.Replace("\a", "");
                }
                // Get suggest data using data service layer.
                if (page == "1")
                {
                    // Suggest request tagged with the suggest instrumentation kind; the manager
                    // returns the reply XML as a string.
                    result = string.Empty;
                    SuggestRequest suggestRequest = new SuggestRequest();
                    suggestRequest.PageId = page;
                    suggestRequest.SearchTerm = searchText;
                    suggestRequest.JurisdictionId = jurisdictionId;
                    suggestRequest.AppId = appId;
                    suggestRequest.Instrumentationdata = populateInstrumentationData("suggest");

                    SuggestMgr suggestMgr = new SuggestMgr();
                    result = suggestMgr.GetSuggestData(suggestRequest);
                }
                // Get search data using data service layer.
                else if (page == "2" || page == "2-telbeno" || page == "2-my-computer" || page == "2-web")
                {

                    // All four search variants share this request; the exact page id goes into
                    // PageId.
                    result = string.Empty;
                    SearchRequest searchRequest = new SearchRequest();
                    searchRequest.PageId = page;
                    searchRequest.SearchTerm = searchText;
                    searchRequest.JurisdictionId = jurisdictionId;
                    searchRequest.AppId = appId;
                    searchRequest.Instrumentationdata = populateInstrumentationData("search");

                    SearchMgr searchMgr = new SearchMgr();
                    result = searchMgr.GetSearchData(searchRequest);
                }
                // Get cases and forms data using data service layer.
                else if (page == "3" || page == "FormsPrecedents")
                {
                    // Cases and forms requests are tagged with the formsprecedents instrumentation
                    // kind.
                    result = string.Empty;
                    CasesAndFormsRequest casesAndFormsRequest = new CasesAndFormsRequest();
                    casesAndFormsRequest.PageId = page;
                    casesAndFormsRequest.SearchTerm = searchText;
                    casesAndFormsRequest.JurisdictionId = jurisdictionId;
                    casesAndFormsRequest.AppId = appId;
                    casesAndFormsRequest.Instrumentationdata = populateInstrumentationData("formsprecedents");

                    PrecedentsMgr precedentsMgr = new PrecedentsMgr();
                    result = precedentsMgr.GetPrecedentData(casesAndFormsRequest);
                }
                // Get background backgrounds data using data service layer.
                else if (page == "Attorney" || page == "Company" || page == "Firm" || page == "Judge" ||
                         page == "Organization" || page == "TermOfArt" || page == "case" || page == string.Empty)
                {
                    // && binds tighter than ||, so this reads (Adaptation is NZ and page is
                    // Company) or page is empty. An empty page therefore takes this branch in
                    // every adaptation, while Company takes it only for NZ and otherwise goes to
                    // the entity lookup below.
                    if (TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("Adaptation").Equals("NZ") &&
                        page == "Company" || page == string.Empty)
                    {
                        result = string.Empty;

                        // Sources come from the entity background preference features; each
                        // contributes its value attribute.
                        IEnumerable<XElement> srcIter = Preferences.Current.EntityBackgroundFeatures;
                        string selectedSources = string.Empty;

                        if (srcIter != null && srcIter.Count() > 0)
                        {
                            foreach (XElement element in srcIter)
                            {
                                // Values are joined with a trailing bar and the last bar removed,
                                // e.g. values a and b give "a|b|" and then "a|b".
                                selectedSources = selectedSources + element.Attribute("value").Value + "|";
                            }


                            if (selectedSources.Length >= 1)
                                selectedSources = selectedSources.Remove(selectedSources.Length - 1, 1);
                        }


                        // The URL-decoded search text is wrapped in a minimal document with one
                        // main-text paragraph and sent as HtmlText after diacritics are removed.
                        string xmlString = "<Doc><wdMainTextStory><p>" + HttpUtility.UrlDecode(searchText) + "</p></wdMainTextStory></Doc>";
                        BackgroundRequest getBackgroundRequest = new BackgroundRequest();
                        string dataCenterUI = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("BackgroundWithDUI");
                        getBackgroundRequest.AppId = appId;
                        getBackgroundRequest.JurisdictionId = jurisdictionId;
                        getBackgroundRequest.HtmlText = CommonFunctions.RemoveDiacritics(xmlString);
                        getBackgroundRequest.EntitySourceNames = selectedSources;
                        getBackgroundRequest.Operation = page;
                        getBackgroundRequest.BackgroundWithDUI = dataCenterUI;
                        getBackgroundRequest.LMOVersion = LmoVersion;

                        getBackgroundRequest.Instrumentationdata = populateInstrumentationData("background");

                        AnalyzeMgr analyzeMgr = new AnalyzeMgr();
                        result = analyzeMgr.GetReloadBackgroundData(getBackgroundRequest);

                    }
                    else
                    {
                        result = string.Empty;
                        EntityRequest entityRequest = new EntityRequest();
                        entityRequest.Display = CommonFunctions.RemoveDiacritics(searchText);
                        entityRequest.AppId = appId;
                        entityRequest.JurisdictionId = jurisdictionId;
                        entityRequest.Instrumentationdata = populateInstrumentationData("background");
                        // For case, CitationFlag is "True" with an empty EntityType; the other
                        // pages use "false" and pass the page as EntityType.
                        if (page == "case")
                        {
                            entityRequest.CitationFlag = "True";
                            entityRequest.EntityType = "";
                        }
                        else
                        {
                            entityRequest.CitationFlag = "false";
                            entityRequest.EntityType = page;
                        }

                        AnalyzeMgr analyzeMgr = new AnalyzeMgr();
                        result = analyzeMgr.GetBackgroundData(entityRequest);
                    }


                }
                // Get shepard report using data service layer.
                else if (page.Contains("report"))
                {
                    // Reached only by pages containing report that matched none of the exact ids
                    // above; the page string itself becomes EntityType with CitationFlag "True".
                    result = string.Empty;
                    EntityRequest entityRequest = new EntityRequest();
                    entityRequest.Display = CommonFunctions.RemoveDiacritics(searchText);
                    entityRequest.AppId = appId;
                    entityRequest.JurisdictionId = jurisdictionId;
                    entityRequest.CitationFlag = "True";
                    entityRequest.EntityType = page;
                    entityRequest.Instrumentationdata = populateInstrumentationData("background");

                    AnalyzeMgr analyzeMgr = new AnalyzeMgr();
                    result = analyzeMgr.GetBackgroundData(entityRequest);
                }
                else
                {
                    result = string.Empty;
                    // Fallback for every other page: the DataServerUri value, prefixed with
                    // BaseUrl, is a format string whose {0} to {5} receive search text,
                    // jurisdiction, app id, config id, page and the literal dynamic.
                    string getCitationsURI = TelbenoConfiguration.TelbenoConfigurationInstance.BaseUrl + TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("DataServerUri");

                    string queryString = string.Format(CultureInfo.CurrentCulture,
                                                       getCitationsURI,
                                                       searchText,
                                                       jurisdictionId,
                                                       appId,
                                                       m_configId,
                                                       page,
                                                       "dynamic");

                    // Extra parameters are joined with & as given, e.g. "x=1" adds "&x=1" to the
                    // end of the URL.
                    if (!string.IsNullOrWhiteSpace(additionalParameters))
                    {
                        queryString += "&" + additionalParameters;
                    }

                    // HttpGet adds lmoversion and may retry once with a refreshed config id.
                    result = HttpGet(queryString);

                }

                if (!string.IsNullOrEmpty(result))
                {
                    // A reply that is not XML throws XmlException here, which the final catch
                    // rethrows unchanged.
                    XDocument doc = XDocument.Parse(result);
                    string companyType = string.Empty;
                    string companyDate = string.Empty;

                    if (TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("Adaptation").Equals("NZ"))
                    {
                        // Finds ln-entity elements whose display attribute equals the URL-decoded
                        // search text, compared after upper-casing both sides.
                        IEnumerable<XElement> entityCompany = doc.Descendants("ln-entity").Where(node => node.Attribute("display").Value.ToUpper()
                            == HttpUtility.UrlDecode(searchText).ToUpper());

                        // Attributes over the matched sequence yields the attribute from each
                        // match, so the first matching entity that has it supplies the value; with
                        // no match both strings stay empty.
                        if (entityCompany != null && entityCompany.Attributes("companytype").FirstOrDefault() != null)
                        {
                            companyType = entityCompany.Attributes("companytype").First().Value;
                        }
                        if (entityCompany != null && entityCompany.Attributes("companydate").FirstOrDefault() != null)
                        {
                            companyDate = entityCompany.Attributes("companydate").First().Value;
                        }
                    }
                    // Descendants includes nested Data elements as well as top-level ones.
                    IEnumerable<XElement> allDataNodes = doc.Descendants("Data");
                    if (page == "case")
                    {
                        // case keeps only the first Data element nested inside another Data
                        // element; First throws InvalidOperationException when there is none, and
                        // that exception is rethrown unchanged.
                        XElement firstDataNode = doc.Descendants("Data").Descendants("Data").First();
                        if (firstDataNode != null)
                            m_contextDocument = new XDocument(firstDataNode);
                    }
                    else if (page.Contains("report"))
                    {
                        // Report pages keep the last nested Data element instead.
                        XElement lastDataNode = doc.Descendants("Data").Descendants("Data").Last();
                        if (lastDataNode != null)
                            m_contextDocument = new XDocument(lastDataNode);
                    }
                    else
                    {
                        // For NZ only, the Datum with Id Company305 gets the company type and date
                        // appended, e.g. "Name" becomes "Name|Ltd|2001", or "Name||" when neither
                        // attribute was found.
                        if (allDataNodes != null && allDataNodes.Count() != 0 && TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("Adaptation").Equals("NZ"))
                        {
                            IEnumerable<XElement> dataNodes = allDataNodes.Descendants("Datum").Where(node => node.Attribute("Id").Value == "Company305");

                            if (dataNodes.FirstOrDefault() != null)
                                dataNodes.FirstOrDefault().Value = dataNodes.First().Value + "|" + companyType + "|" + companyDate;
                        }
                        m_contextDocument = new XDocument(allDataNodes);
                    }

                }
                else
                {
                    // An empty reply clears the stored document, so a later read of
                    // m_contextDocument sees null.
                    m_contextDocument = null;
                }

                // The returned object is the shared field, which the next call replaces.
                return m_contextDocument;
            }
            catch (FormatException frmtEx)
            {
                // Only formatting errors from string.Format are wrapped; every other exception is
                // rethrown as is.
                throw new TelbenoServiceException("Exception occurred while formatting command string for query", frmtEx);
            }
            catch (ServerException)
            {
                throw;
            }
            catch (TelbenoServiceException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }

        }

        public Context Analyze(string result, Context context, TelbenoDocument telbenoDoc, List<DTCitations> dtCitesList = null)
        {

            // A null document returns null; an empty result returns the context unchanged.
            if (telbenoDoc == null)
            {
                return null;
            }
            try
            {
                if (!string.IsNullOrEmpty(result))
                {
                    result = result.Trim();
                    // Parsed twice: this XDocument supplies the first ln-fragments and
                    // cite-context elements stored on the context, and the XElement below feeds
                    // the builders.
                    XDocument xDoc = XDocument.Parse(result);
                    List<XElement> fragmentsIter = new List<XElement>(xDoc.Descendants("ln-fragments"));
                    List<XElement> ctxtIter = new List<XElement>(xDoc.Descendants("cite-context"));
                    XElement xContext = XElement.Parse(result);
                    // BuildCitations needs the case and report pages in m_configDocument and the
                    // offsets of each cite.
                    Collection<ICitation> coll = BuildCitations(xContext, telbenoDoc, dtCitesList);
                    context.SetCitationCollection(coll);
                    // Update the offsets
                    for (int iCit = 1; iCit <= context.Citations.Count(); iCit++)
                        context.Citations[iCit - 1].Start = iCit;
                    context.FragmentElements = fragmentsIter.FirstOrDefault();
                    context.CiteContextElements = ctxtIter.FirstOrDefault();
                    // Entities and cite contexts come from the same parsed reply as the citations.
                    context.SetEntityCollection(BuildEntities(xContext, telbenoDoc));
                    context.InitCiteContexts(BuildCiteContext(xContext));
                }
            }

            catch (IOException ex)
            {
                // Only IO and security exceptions are wrapped; XML and lookup errors from the
                // builders propagate as they are.
                throw new TelbenoServiceException("Exception occurred while posting to web service.", ex);
            }
            catch (System.Security.SecurityException ex)
            {
                throw new TelbenoServiceException("Security exception occurred while communicating with web service.", ex);
            }
            return context;

        }


        public string GetCitationService(string htmlText, string appId, string jurisdictionId, string operationType, object Dispatcher, BackgroundWorker worker, string dtCitesList = null)
        {
            IEnumerable<XElement> srcIter = null;
            string citUrl = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("citationUrlBuilder");
            // A blank citationUrlBuilder value drops dtCitesList, which turns the call into an
            // entity-only request that returns the background reply directly.
            if (string.IsNullOrWhiteSpace(citUrl))
            {
                dtCitesList = null;
            }

            // Without a citation list the BackgroundFeatures preferences select the sources; with
            // one, the EntityBackgroundFeatures preferences are used.
            if (string.IsNullOrEmpty(dtCitesList))
            {
                srcIter = Preferences.Current.BackgroundFeatures;
            }
            else
            {
                srcIter = Preferences.Current.EntityBackgroundFeatures;
            }

            string selectedSources = string.Empty;
            if (srcIter != null && srcIter.Count() > 0)
            {
                foreach (XElement element in srcIter)
                {
                    // Joined and trimmed the same way as in GetContextBasedData, e.g. a and b give
                    // "a|b".
                    selectedSources = selectedSources + element.Attribute("value").Value + "|";
                }
                if (selectedSources.Length >= 1)
                    selectedSources = selectedSources.Remove(selectedSources.Length - 1, 1);
            }

            BackgroundRequest getBackgroundRequest = new BackgroundRequest();
            string dataCenterUI = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("BackgroundWithDUI");
            getBackgroundRequest.AppId = appId;
            getBackgroundRequest.JurisdictionId = jurisdictionId;
            getBackgroundRequest.HtmlText = CommonFunctions.RemoveDiacritics(htmlText);
            getBackgroundRequest.EntitySourceNames = selectedSources;
            getBackgroundRequest.Operation = operationType;
            getBackgroundRequest.BackgroundWithDUI = dataCenterUI;
            getBackgroundRequest.LMOVersion = LmoVersion;
            AnalyzeMgr analyzeMgr = new AnalyzeMgr();
            getBackgroundRequest.Instrumentationdata = populateInstrumentationData("background");
            // Dispatcher and worker are handed to the manager as given; the entity reply feeds
            // both return paths below.
            string backgroundResponse = analyzeMgr.GetEntitiesCitations(getBackgroundRequest, Dispatcher, worker);
            if (string.IsNullOrEmpty(dtCitesList))
            {
                return backgroundResponse;
            }

            // Form body for the citation service: the list is URL-encoded, the delimiter is a bar
            // and the bool formats as True; HttpPost then appends a further lmoversion pair to
            // this body.
            string postDataEntity = string.Format("citations={0}&delimiter={1}&getshepsignal={2}&appid={3}&j={4}&configid={5}&lmoversion={6}",
            HttpUtility.UrlEncode(dtCitesList), "|", true, appId, jurisdictionId, ConfigId, LmoVersion);
            string citationResponse = HttpPost(citUrl, postDataEntity, true);
            // The citation reply leads and receives the entities from the background reply.
            return MergeEntitiesAndCitations(citationResponse, backgroundResponse);
        }

        private static string MergeEntitiesAndCitations(string citationResponse, string entityResponse)
        {
            // With no entity reply the citation reply is returned unparsed.
            if (string.IsNullOrEmpty(entityResponse))
            {
                return citationResponse;
            }
            XDocument entityXdoc = XDocument.Parse(entityResponse);
            XDocument citationXdoc = XDocument.Parse(citationResponse);
            // An entity reply whose ln-entities elements have no child elements yields the
            // citation reply unchanged.
            if (entityXdoc.Descendants("ln-fragments") == null || entityXdoc.Descendants("ln-entities") == null || entityXdoc.Descendants("ln-entities").Elements().Count() == 0)
            {
                return citationResponse;
            }

            // Likewise a citation reply with no children under ln-citations yields the entity
            // reply.
            if (citationXdoc.Descendants("ln-fragments") == null || citationXdoc.Descendants("ln-citations") == null || citationXdoc.Descendants("ln-citations").Elements().Count() == 0)
            {
                return entityResponse;
            }

            // Both roots need a direct ln-fragments child; the ln-entities elements found under
            // the entity reply's ln-fragments are added to the citation reply's ln-fragments, and
            // the merged document is returned as text.
            citationXdoc.Root.Element("ln-fragments").Add(entityXdoc.Root.Element("ln-fragments").Descendants("ln-entities"));
            return citationXdoc.ToString();
        }

        public XDocument RunQuery(string queryString)
        {
            try
            {
                // Null or empty input returns null without any request.
                if (string.IsNullOrEmpty(queryString))
                {
                    return null;
                }

                string[] paramValuePair;
                string parsedSearchTerm = string.Empty;
                string parsedJurisdictionId = string.Empty;
                string parsedPage = string.Empty;
                string parsedAppID = string.Empty;
                // Each &-separated pair is searched for the keys with IndexOf, so a key is found
                // anywhere inside a pair and a later pair with the same key overwrites an earlier
                // value. For example "q=smith&j=5&pageid=2&appid=1" yields search term smith,
                // jurisdiction 5, page 2 and app id 1.
                paramValuePair = queryString.Split('&');
                int terms;
                for (terms = 0; terms < paramValuePair.Count(); terms++)
                {
                    int q = paramValuePair[terms].IndexOf("q=");
                    if (q != -1)
                    {
                        parsedSearchTerm = paramValuePair[terms].Substring(q + 2);
                    }
                    int j = paramValuePair[terms].IndexOf("j=");
                    if (j != -1)
                    {
                        parsedJurisdictionId = paramValuePair[terms].Substring(j + 2);
                    }
                    int pageid = paramValuePair[terms].IndexOf("pageid=");
                    if (pageid != -1)
                    {
                        parsedPage = paramValuePair[terms].Substring(pageid + 7);
                    }
                    int appid = paramValuePair[terms].IndexOf("appid=");
                    if (appid != -1)
                    {
                        parsedAppID = paramValuePair[terms].Substring(appid + 6);
                    }
                }
                // Values are passed without URL decoding and with no additional parameters; absent
                // keys stay empty, so a missing q makes GetContextBasedData return null and a
                // missing pageid routes to the background branch.
                return GetContextBasedData(parsedSearchTerm, parsedJurisdictionId, parsedAppID, parsedPage, null);
            }
            catch (ArgumentNullException ex)
            {
                throw new TelbenoServiceException("Exception occurred while formatting query string", ex);
            }
        }

        public void LoadUITemplate()
        {
            // Reloads Config.xml into m_configDocument, m_configId and the image cache; it throws
            // TelbenoServiceException when the file is missing or lacks a single configuration
            // element with an Id.
            ReadConfigFromDisk();
        }

        /// <summary>
        /// Gets the string encoded image.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>Base64Encoded String. null if image with given id is not present in the image cache</returns>
        public string GetStringEncodedImage(string id)
        {
            return ImageCache.ImageCacheManager.GetImageEncoding(id);
        }

        #region Public Functions


        /// <summary>
        /// Marks the citations whose signal has changed on the server.
        /// </summary>
        /// <param name="citationCollection">The citation collection.</param>
        /// <exception cref="TelbenoServiceException"></exception>
        public void GetDifferentialCitations(Collection<LmoCitation> citationCollection)
        {
            // Clone the citations which are being shown as unsaved to user
            List<LmoCitation> citList = citationCollection.ToList<LmoCitation>();                     
            // Present citations are joined as "text|" each, so two citations A and B give "A|B|"
            // with a trailing bar.
            StringBuilder myCites = new StringBuilder();
            try
            {
                foreach (LmoCitation cit in citList)
                {
                    if (cit.IsCitationPresent)
                    {
                        myCites.Append(cit.CitationUniqueText);
                        myCites.Append("|");
                    }
                }
                
                BackgroundRequest citReq;
                AnalyzeMgr mgr;
                string citResult;                
                XDocument citDoc;
                try
                {
                    citReq = new BackgroundRequest();
                    // The app id is fixed at "1" for this request.
                    citReq.AppId = "1";
                    citReq.LMOVersion = LmoVersion;
                    citReq.HtmlText = myCites.ToString();
                    mgr = new AnalyzeMgr();
                    // With no present citation the text is empty and no request is made, so
                    // nothing is marked.
                    if (!string.IsNullOrEmpty(citReq.HtmlText))
                    {
                        citResult = mgr.GetUpdatedCitations(citReq);
                        citDoc = XDocument.Parse(citResult);

                        // Each ln-sheplink needs hasshepsignal, originalcitetext and shepsignal
                        // attributes; a missing one throws NullReferenceException, which the outer
                        // catch wraps.
                        foreach (XElement citeElement in citDoc.Descendants("ln-sheplink"))
                        {
                            string hasShepsignal = citeElement.Attribute("hasshepsignal").Value;

                            bool hasShepsignalData = false;
                            // Only a hasshepsignal value that parses as true is processed; false,
                            // empty or unparseable values skip the element.
                            if (!string.IsNullOrEmpty(hasShepsignal)
                                 && bool.TryParse(hasShepsignal, out hasShepsignalData))
                            {
                                if (hasShepsignalData)
                                {
                                    string citename = citeElement.Attribute("originalcitetext").Value;

                                    int newShepSignal = -1;
                                    if(int.TryParse(citeElement.Attribute("shepsignal").Value,out newShepSignal))
                                    {

                                        // These three values are mapped to 0 before the
                                        // comparison; an unparseable shepsignal skips the element.
                                        if (newShepSignal == -404 ||
                                                        newShepSignal == -1 ||
                                                        newShepSignal == -3)
                                        {
                                            newShepSignal = 0;
                                        }

                                        // Finds the first citation in the copied list whose
                                        // CitationUniqueText equals the original cite text, using
                                        // an ordinal, case-sensitive comparison.
                                        LmoCitation lmoCitation = citList.Find(delegate(LmoCitation t)
                                        {
                                            return t.CitationUniqueText.Equals(citename);
                                        });
                                        
                                        // Marks the citation when its current signal differs from
                                        // the new one and the new one is not 485; e.g. a stored
                                        // signal of 2 and a reply of -1 (mapped to 0) set
                                        // HasChanged and NewSignal 0. The list copy holds the
                                        // caller's objects, so these changes show through
                                        // citationCollection.
                                        if (lmoCitation != null && (int)lmoCitation.Signal != newShepSignal && newShepSignal != 485)
                                        {
                                            lmoCitation.HasChanged = true;
                                            lmoCitation.NewSignal = newShepSignal;
                                        }
                                    }

                                }
                            }

                        }
                    }
                }
                catch (TelbenoServiceException ex)
                {
                    // Service errors from the manager are only logged; the method then returns
                    // with whatever was marked so far.
                    AddInTrace.WriteException(ex);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including XML parse errors, is wrapped in
                // TelbenoServiceException.
                throw new TelbenoServiceException(ex);
            }
        }


        #region download file & URL
        public static bool DownloadDeliveryUrlFile(string fileName, string downloadUrl)
        {
            try
            {
                // Uses default credentials; the URL is first passed through
                // PinNotesHelper.UnEscape and then parsed.
                CookieAwareWebClient client = new CookieAwareWebClient();
                client.UseDefaultCredentials = true;
                Uri deliveryUrl = new Uri(PinNotesHelper.UnEscape(downloadUrl, null));
                client.DownloadFile(deliveryUrl, fileName);
            }
            catch (System.SystemException sysEx)
            {
                AddInTrace.WriteException(sysEx);
                // Returns false instead of throwing for any SystemException, which covers web, IO
                // and URI format errors.
                return false;
            }
            return true;
        }
        public string GetDownloadXml(string url)
        {
            return PollForDownloadUrl(url);
        }
        /// <summary>
        /// Polls GetDeliveryXml until a reply lacks a closing refreshURL tag and returns that
        /// reply, or null once the attempts run out.
        /// </summary>
        public string PollForDownloadUrl(string url)
        {
            int limit;
            if (!Int32.TryParse(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("DownloadRefreshTimeLimit"), 
                out limit ))
            {
                // Defaults of 60 and 5 apply when a value is missing or not an integer.
                limit = 60;
            }

            int interval;
            if (!Int32.TryParse(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("DownloadRefreshInterval"),
                out interval))
            {
                interval = 5;
            }

            // Attempts are limit / interval with integer division, e.g. 60 and 5 give 12 attempts
            // about 5 seconds apart, and a limit below the interval gives none; an interval of 0
            // throws DivideByZeroException.
            for (int counter = 0; counter < (limit / interval); counter++)
            {
                string xml = GetDeliveryXml(url);
                // GetDeliveryXml returns an empty string after a logged failure, which has no
                // refreshURL tag, so an error ends polling and returns that empty string.
                if (!xml.Contains("</refreshURL>"))
                {
                    return xml;
                }
                else
                {
                    // The interval is in seconds.
                    Thread.Sleep(interval * 1000);
                }
            }
            return null;
        }

        public string PostDeliveryUrl(string url, string postData)
        {
            string responseStr = string.Empty;
            try
            {
                // The note text is escaped (URL-encoded, then PinNotesHelper.Escape) and appended
                // to the URL as note, and the same escaped text is also sent as the POST body.
                string deliveryUrl = url + "&secondRedirectIndicator=true";
                string encodedData = PinNotesHelper.Escape(HttpUtility.UrlEncode(postData), null);
                //Don't append "note=" if there's nothing to append.
                if (!String.IsNullOrEmpty(encodedData))
                {
                    deliveryUrl = deliveryUrl + "&note=" + encodedData;
                }
                Uri u = new Uri(deliveryUrl);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(u);
                request.Method = WebRequestMethods.Http.Post;
                request.CookieContainer = new CookieContainer();
                // Cookies stored for each of the three brand URLs are copied into the request's
                // new container.
                AddCookies(request, TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("STARTCK"));
                AddCookies(request, TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("LEGALCK"));
                AddCookies(request, TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("MAINCK"));

                request.ContentType = "application/x-www-form-urlencoded;charset:utf-8";

                // The body is encoded with code page 1252, and ContentLength is set from that byte
                // count so it matches what is written.
                Encoding enc = Encoding.GetEncoding(1252);
                byte[] buf = enc.GetBytes(encodedData);
                request.ContentLength = buf.Length;
                using (Stream sout = request.GetRequestStream())
                {
                    sout.Write(buf, 0, buf.Length);
                }

                HttpWebResponse httpResp = (HttpWebResponse)request.GetResponse();
                Stream respStream = httpResp.GetResponseStream();
                StreamReader reader = new StreamReader(respStream, Encoding.UTF8);

                responseStr = reader.ReadToEnd();
                httpResp.Close();
            }
            catch (System.SystemException sysEx)
            {
                AddInTrace.WriteException(sysEx);
            }

            // An empty string means a failure was logged or the server returned nothing.
            return responseStr;
        }
        public string GetDeliveryXml(string url)
        {
            string responseStr = string.Empty;
            try
            {
                // The URL is unescaped through PinNotesHelper before being parsed; a malformed
                // result throws UriFormatException, which is logged and yields an empty string.
                Uri u = new Uri(PinNotesHelper.UnEscape(url, null));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(u);
                request.Method = WebRequestMethods.Http.Get;
                request.CookieContainer = new CookieContainer();
                AddCookies(request, TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("STARTCK"));
                AddCookies(request, TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("LEGALCK"));
                AddCookies(request, TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("MAINCK"));

                HttpWebResponse httpResp = (HttpWebResponse)request.GetResponse();
                Stream respStream = httpResp.GetResponseStream();
                StreamReader reader = new StreamReader(respStream, Encoding.UTF8);
                responseStr = reader.ReadToEnd();
                httpResp.Close();
            }
            catch (System.SystemException ex)
            {
                AddInTrace.WriteException(ex);
            }

            return responseStr;
        }

        /// <summary>
        /// request.CookieContainer has to be set before this call because cookies are added to it;
        /// every caller here assigns one first. Returns the stored container found for the URL, or
        /// null when there is none, in which case the request gets no cookies; an invalid URL
        /// throws UriFormatException to the caller.
        /// </summary>
        public static CookieContainer AddCookies(HttpWebRequest request, string url)
        {
            CookieContainer cookieContainer = CookieHelper.GetUriCookieContainer(new Uri(url));
            if (cookieContainer != null)
            {
                CookieCollection cookies = cookieContainer.GetCookies(new Uri(url));
                    if (cookies != null)
                    {
                        foreach (Cookie c in cookies)
                        {
                            request.CookieContainer.Add(c);
                        }
                    }
            }
            return cookieContainer;
        }
        #endregion

        #region SignIn

        // Show highlander for Session Expered - External or Username & Password was changed - External, Setting Signin settings - Internal,
        // Both job run name and password are cleared or left blank - External
        public void SetSignInSettings()
        {

            // The sign-in URL is the SignInSettings value followed by the VersionParameter value
            // and the VersionInformation app setting.
            string versionInfo = ConfigurationManager.AppSettings["VersionInformation"];
            string debugVersionInfo = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("VersionParameter") + versionInfo;
            string getSigninSettingsUrl = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("SignInSettings") + debugVersionInfo;

            // The form is zero-sized, fully transparent and kept out of the taskbar; ShowDialog
            // blocks this thread until the form is closed, and the using block disposes it
            // afterwards.
            using (SessionSignInForm loSignIn = new SessionSignInForm())
            {
                loSignIn.Width = 0;
                loSignIn.Height = 0;
                loSignIn.AllowTransparency = true;
                loSignIn.Opacity = 0;
                loSignIn.Visible = false;
                loSignIn.MinimizeBox = false;
                loSignIn.MaximizeBox = false;
                loSignIn.ShowIcon = false;
                loSignIn.FormBorderStyle = FormBorderStyle.None;
                loSignIn.ShowInTaskbar = false;
                loSignIn.NavigateUri = new Uri(getSigninSettingsUrl);
                loSignIn.ShowDialog();
            }
        }
        #endregion

        #region Retrieve update Config and version data
        public void RetrieveConfig()
        {
            // Plain callers use VsftVcmCaller, which never triggers the ETag retry below.
            RetrieveConfig(VCMCaller.VsftVcmCaller);
        }

        public void RetrieveConfig(VCMCaller caller)
        {
            try
            {
                // Get the configuration and version data via VCM.
                string previousETagId = ETagId;
                Boolean isModified = false;
                string responseXml;
                bool retry = false;

                // For the startup caller, a response that reports no modification clears the ETag
                // to "0" and sends the request again, once, so the server has no cached tag to
                // match and returns the full configuration.
                do
                {
                    // Get the configuration and version data via VCM.
                    responseXml = this.HttpGetOfficeConfig(out isModified);
                    if (caller == VCMCaller.StartupVcmCaller && !isModified && !retry)
                    {
                        m_ETagId = "0";
                        retry = true;
                    }
                    else
                    {
                        retry = false;
                    }

                } while (retry == true);

                // Update the last known valid eTag only if there is an update received from server
                this.UpdateETagToFile(previousETagId);
                // The reply text is passed on in every case, including an empty string after a
                // logged server error.
                TelbenoVcmConfiguration.Current.LoadConfig(responseXml);
                // VersionData.xml is rewritten from the loaded version elements; failures there
                // are only logged.
                this.WriteVersionDataToDisk();
                // Only a reply with a configuration element replaces the configuration, writes
                // Config.xml and raises GotNewConfigurationEventHandler.
                bool isConfigUpdateReceived = CheckIfConfigHasUpdated(responseXml);

                // If config is updated reset all preferences
                if (isConfigUpdateReceived)
                {
                    // Preferences are reset only when a new configuration arrived.
                    Preferences.Current.ResetPreferences();
                }

                // Initialize and prepare VersionAlertDialog for display
                VersionManager.Current.DisplayVersionDialog();
            }
            catch (TelbenoServiceException e)
            {                
                // Service errors are rewrapped with the ConnectionError brand text; other
                // exception types propagate unchanged.
                throw new TelbenoServiceException(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("ConnectionError"), e);
            }
        }

        #endregion Retrieve update Config and version data

        #region events
        /// <summary>
        /// Raised by CheckIfConfigHasUpdated with the new configuration document after Config.xml
        /// has been written; handlers run synchronously on the thread that called RetrieveConfig.
        /// </summary>
        public event Action<object> GotNewConfigurationEventHandler;
        #endregion

        #endregion Public Functions

        /// <summary>
        /// Reads the VCM URI from VersionConfig.xml.
        /// </summary>
        private void GetVcmUri()
        {
            // A missing file leaves m_VcmUri null; otherwise the file must contain
            // versionconfig/vcmurl, whose text is a format string receiving LmoVersion as {0}.
            string filePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionConfig.xml";
            if (!File.Exists(filePath))
            {
                return;
            }

            XDocument versionConfigDocument = null;
            using (FileStream versionConfigFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                versionConfigDocument = XDocument.Load(versionConfigFile);
            }

            XElement vcmUrlElement = versionConfigDocument.XPathSelectElement("versionconfig/vcmurl");
            // A missing vcmurl element leaves vcmUrlElement null and throws
            // NullReferenceException, which propagates out of the constructor.
            m_VcmUri = new Uri(string.Format(CultureInfo.CurrentCulture, vcmUrlElement.Value, LmoVersion));
        }

        /// <summary>
        /// Reads the config from disk.
        /// </summary>
        /// <exception cref="TelbenoServiceException"></exception>
        private void ReadConfigFromDisk()
        {
            try
            {
                // Config.xml is opened with shared read access, so other readers are not blocked.
                string filePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "Config.xml";
                using (FileStream configFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {

                    m_configDocument = XDocument.Load(configFile);
                    if (m_configDocument != null && m_configDocument.Descendants("configuration") != null)
                    {
                        // Single requires exactly one configuration element with an Id attribute;
                        // none or several throw InvalidOperationException and a missing Id throws
                        // NullReferenceException, both wrapped below with m_configId reset to "0".
                        m_configId = m_configDocument.Descendants("configuration").Select(firstItem => firstItem.Attribute("Id").Value).Single();
                        // The image cache is rebuilt only after a successful id read.
                        PopulateImageCache();
                    }
                }
            }
            catch (FileNotFoundException fnfex)
            {
                // A missing folder throws DirectoryNotFoundException and malformed XML throws
                // XmlException; neither is caught here.
                m_configId = "0";
                throw new TelbenoServiceException("Config.xml file not found", fnfex);
            }
            catch (System.InvalidOperationException opsrex)
            {
                m_configId = "0";
                throw new TelbenoServiceException("Exception occurred while reading local UI template", opsrex);
            }
            catch (NullReferenceException nrex)
            {
                m_configId = "0";
                throw new TelbenoServiceException("Exception occurred while reading local UI template", nrex);
            }
        }

        /// <summary>
        /// Writes the configuration to disk.
        /// </summary>
        /// <exception cref="TelbenoServiceException"></exception>
        private void WriteConfigToDisk()
        {
            try
            {
                string filePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "Config.xml";
                // false overwrites the existing file rather than appending to it.
                using (StreamWriter configFile = new StreamWriter(filePath, false))
                {
                    configFile.Write(m_configDocument.ToString());
                }
            }
            catch (DirectoryNotFoundException dnfEx)
            {
                throw new TelbenoServiceException("Config directory not found", dnfEx);
            }
            catch (System.IO.IOException ioEx)
            {
                // Any other IO error is reported with the file-not-found text;
                // DirectoryNotFoundException is caught first because it is also an IOException.
                throw new TelbenoServiceException("Config.xml file not found", ioEx);
            }
            catch (UnauthorizedAccessException unAuthEx)
            {
                throw new TelbenoServiceException("Exception occurred while writing config file to disk", unAuthEx);
            }
        }

        private void WriteVersionDataToDisk()
        {
            string filePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionData.xml";

            XDocument versionDocument = null;
            XElement elmVersionInformation = null;
            XElement elmVersionInformationData = null;

            try
            {
                // The XElement copy constructor clones each element, leaving the originals held by
                // TelbenoVcmConfiguration untouched.
                elmVersionInformation = new XElement(TelbenoVcmConfiguration.Current.VersionUpdate);

                elmVersionInformationData = new XElement(TelbenoVcmConfiguration.Current.VersionUpdateData);

                // The saved document has root versionconfig with the two copies as its children.
                versionDocument = new XDocument(new XElement("versionconfig", elmVersionInformation, elmVersionInformationData));

                versionDocument.Save(filePath);

                AddInTrace.WriteLine("WriteVersionDataToDisk: Version data is saved in VersionData.xml.");
            }
            catch (Exception ex)
            {
                // Any failure, including a null source element, is only logged, so RetrieveConfig
                // continues.
                AddInTrace.WriteException(ex);
            }
        }

        /// <summary>
        /// Updates the E tag to file.
        /// </summary>
        private void UpdateETagToFile(string previousETagId)
        {
            // Writes only when the tag differs from the one held before the VCM request and is not
            // "0", e.g. "0" before and "0" after writes nothing.
            if (previousETagId != ETagId && ETagId != "0")
            {
                try
                {
                    XDocument CommonClientDataXmlDoc;
                    // ReadWrite sharing lets the file be opened even while another handle has it
                    // open for writing.
                    using (FileStream commonClientDataFile = new FileStream(m_CommonClientDataFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        CommonClientDataXmlDoc = XDocument.Load(commonClientDataFile);
                    }
                    // The file and its root element must exist: a missing file throws
                    // FileNotFoundException, and only UnauthorizedAccessException is caught here.
                    XElement eTagElement = CommonClientDataXmlDoc.Root.Element("ETag");
                    if (eTagElement == null)
                    {
                        // Adds an ETag element when the root has none.
                        eTagElement = new XElement("ETag");
                        CommonClientDataXmlDoc.Root.Add(eTagElement);
                    }
                    eTagElement.SetAttributeValue("Value", ETagId);
                    // A null encoding makes XmlTextWriter write UTF-8; the whole document is
                    // rewritten with indentation.
                    XmlTextWriter writer = new XmlTextWriter(m_CommonClientDataFilePath, null);
                    writer.Formatting = System.Xml.Formatting.Indented;
                    CommonClientDataXmlDoc.Save(writer);
                    writer.Close();
                }
                catch (UnauthorizedAccessException uae)
                {
                    AddInTrace.WriteException(uae);
                }
            }
        }

        /// <summary>
        /// Reads the E Tag from commonclientdata.xml into m_ETagId
        /// </summary>
        private void ReadETagFromFile()
        {
            try
            {
                XDocument CommonClientDataXmlDoc;
                using (FileStream commonClientDataFile = new FileStream(m_CommonClientDataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // CommonClientData.xml has to exist: only UnauthorizedAccessException is
                    // caught, so a missing file throws out of the constructor.
                    CommonClientDataXmlDoc = XDocument.Load(commonClientDataFile);
                }

                // Without an ETag element or Value attribute the tag stays "0".
                XElement eTagElement = CommonClientDataXmlDoc.Root.Element("ETag");
                if (eTagElement != null)
                {
                    XAttribute etagAttribute = eTagElement.Attribute("Value");
                    if (etagAttribute != null)
                    {
                        m_ETagId = etagAttribute.Value;
                    }

                }
            }
            catch (UnauthorizedAccessException uae)
            {
                AddInTrace.WriteException(uae);
            }
        }

        /// <summary>
        /// Checks if the configuration has updated. This is done by
        /// classifying the responses we get - | No Change Is Needed | Updated Configuration Received |
        /// </summary>
        /// <param name="newXml"></param>
        /// <returns></returns>
        /// <exception cref="TelbenoServiceException"></exception>
        private bool CheckIfConfigHasUpdated(string newXml)
        {
            try
            {
                // Empty reply: nothing changes and false is returned.
                if (string.IsNullOrEmpty(newXml))
                {
                    AddInTrace.WriteLine("CheckIfConfigHasUpdated: New config is not updated");
                    return false;
                }

                // A non-XML reply throws XmlException, reported below with the session-expired
                // text.
                XDocument newConfigDoc = XDocument.Parse(newXml);
                List<XElement> configIter = new List<XElement>(newConfigDoc.Descendants("configuration"));

                // Updated means at least one configuration element anywhere in the reply.
                m_configUpdated = (configIter.Count() > 0);


                if (m_configUpdated.Value)
                {
                    IEnumerable<string> configIterator = configIter.Select(firstItem => firstItem.Attribute("Id").Value);

                    // Single demands exactly one; two configuration elements throw
                    // InvalidOperationException, which resets the id to "0".
                    m_configId = configIterator.Single();
                    if (m_configDocument != null)
                    {
                        // Empties the old document in place, so anyone still holding it through
                        // ConfigurationDocument sees no content.
                        m_configDocument.RemoveNodes();
                    }
                    m_configDocument = new XDocument(configIter);
                    
                    // The image cache is rebuilt and Config.xml written before the event is
                    // raised, so handlers see both done.
                    PopulateImageCache();

                    // Write new configuration to Config.xml
                    WriteConfigToDisk();

                    if (GotNewConfigurationEventHandler != null)
                    {
                        GotNewConfigurationEventHandler(m_configDocument);
                    }

                    AddInTrace.WriteLine("CheckIfConfigHasUpdated: New config is updated");
                }
                else
                {
                    AddInTrace.WriteLine("CheckIfConfigHasUpdated: New config is not updated");
                }
                
                return m_configUpdated.Value;

            }
            catch (FormatException formatEx)
            {
                // Each failure resets m_configId to "0" before wrapping, so later requests send
                // configid 0.
                m_configId = "0";
                throw new TelbenoServiceException("Exception occurred while reading new config Id", formatEx);
            }
            catch (System.InvalidOperationException invalidOpsEx)
            {
                m_configId = "0";
                throw new TelbenoServiceException("Exception occurred while reading new config Id", invalidOpsEx);
            }
            catch (XmlException xmlEx)
            {
                m_configId = "0";
                throw new TelbenoServiceException("Current user session has expired. Please re-login using the preferences dialog", xmlEx);
            }
        }

        private void PopulateImageCache()
        {
            // A null document leaves the existing cache as it is; otherwise the cache is cleared
            // and refilled.
            if (m_configDocument != null)
            {
                // Clear the image cache first
                ImageCache.ImageCacheManager.Clear();

                // Each Image element needs an Id attribute; its text content becomes the image
                // source.
                var iterator = from element in m_configDocument.Descendants("Image")
                               let id = element.Attribute("Id").Value
                               let source = element.Value
                               select (new { Id = id, Source = source });
                foreach (var item in iterator)
                {
                    ImageObject imageObject = new ImageObject(item.Id, item.Source);
                    ImageCache.ImageCacheManager.AddImageObject(imageObject);
                }
            }
        }

        /// <summary>
        /// Posts the data to the given URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="postData">The data.</param>
        /// <returns></returns>
        /// <exception cref="TelbenoServiceException"></exception>
        private string HttpPost(string url, string postData, bool IsPost = true)
        {
            // Start and end times are recorded around every post, including failed ones through
            // the finally block.
            PerformanceTimer.ServiceStart = DateTime.Now;
            try
            {
                // Process-wide setting, replacing any limit set by GetCitedDocuments.
                ServicePointManager.DefaultConnectionLimit = 100;
                if (m_jSessionTimer != null && !m_jSessionTimerInitialized)
                {
                    //If the timer didn't get initialized, lets initialize it now and start it
                    m_jSessionTimer.Interval = int.Parse(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("AuthRefreshInterval"), CultureInfo.CurrentCulture);
                    // The interval is in milliseconds; a non-numeric value makes int.Parse throw
                    // FormatException, which is not caught here. Elapsed fires on a thread-pool
                    // thread since no SynchronizingObject is set.
                    m_jSessionTimer.Elapsed += new ElapsedEventHandler(jSessionTimer_Elapsed);
                    m_jSessionTimer.Start();
                    m_jSessionTimerInitialized = true;
                }
                // True on the first post and after each timer tick; refresh failures surface as
                // WebException and are wrapped below.
                if (m_shouldGetJSessionData)
                {
                    AuthenticateCookie();
                }
                if (!String.IsNullOrEmpty(LmoVersion))
                {
                    // e.g. an empty body becomes "lmoversion=3.2.145", and "a=1" becomes
                    // "a=1&lmoversion=3.2.145".
                    postData += String.IsNullOrEmpty(postData) ? "lmoversion=" + LmoVersion : "&lmoversion=" + LmoVersion;
                    AddInTrace.WriteLine("lmoversion: " + LmoVersion);
                }
                // With IsPost false the data goes into the URL of a GET instead of the body.
                HttpWebRequest req = ExecuteHttpPost(url, postData, IsPost);

                string resultXml = string.Empty;
                if (req != null) //this will be null if the URI is not well-formed.
                {
                    HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                    Stream respStream = resp.GetResponseStream();
                    StreamReader reader = new StreamReader(respStream, Encoding.UTF8);
                    resultXml = reader.ReadToEnd();
                    resp.Close();
                }
                // A malformed URL yields an empty result rather than an exception.
                AddInTrace.WriteLine("Result:" + resultXml);
                return resultXml;
            }
            catch (WebException webEx)
            {
                // Web errors, including those from the cookie refresh, are rewrapped with the
                // ConnectionError brand text.
                throw new TelbenoServiceException(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("ConnectionError"), webEx);
            }
            finally
            {
                PerformanceTimer.ServiceEnd = DateTime.Now;
            }
        }
        
        
        /// <summary>
        /// Builds the request and, for POST, writes its body; it returns null for a URL that IsUri
        /// rejects, and the caller reads the response.
        /// </summary>
        private HttpWebRequest ExecuteHttpPost(string url, string postData, bool IsPost)
        {
            HttpWebRequest req = null;

            if (!url.IsUri())
            {
                AddInTrace.WriteLine("URL not well formed" + url);
                return req;
            }
            if (IsPost)
            {
                //The URL that the HttpPoster POST is sent to
                Uri urlPost = new Uri(url);
                AddInTrace.WriteLine("Query string: " + urlPost);
                // creating the HttpWebRequest
                req = (HttpWebRequest)WebRequest.Create(urlPost);
                // setting its Method property to POST
                req.Method = "POST";
                req.AllowAutoRedirect = true;
                // The timeout is 300000 ms, that is five minutes.
                req.Timeout = 300000;
                if (m_cookieCollection != null && m_cookieCollection.Count > 0)
                {
                    // A new container per request, filled from the cookie snapshot; without a
                    // snapshot the request has no container.
                    CookieContainer cookies = new CookieContainer(200, 200, 4096);

                    foreach (Cookie cookie in m_cookieCollection)
                    {
                        cookies.Add(cookie);
                    }
                    req.CookieContainer = cookies;
                }
                // Content Type
                req.ContentType = "application/x-www-form-urlencoded;charset:utf-8";
                // a UTFEncoding object for converting the data to bytes
                UTF8Encoding encoding = new System.Text.UTF8Encoding();

                // encoding the parameters to byte data
                byte[] data = encoding.GetBytes(postData);

                // setting the content length of the request
                req.ContentLength = data.Length;

                // adding the data to request stream
                using (Stream stOut = req.GetRequestStream())
                {
                    stOut.Write(data, 0, data.Length);
                }
            }
            else
            {
                // postData is appended after a question mark, e.g. url ".../x" and "a=1" give
                // ".../x?a=1".
                Uri urlPost = new Uri(url + "?" + postData);
                AddInTrace.WriteLine("Query string: " + urlPost);
                // creating the HttpWebRequest
                req = (HttpWebRequest)WebRequest.Create(urlPost);
                req.Method = WebRequestMethods.Http.Get;
                CookieContainer _cookieContainer = CookieHelper.GetUriCookieContainer(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("LNRMCookieUri")));
                if (_cookieContainer != null)
                {
                    // The stored container is used directly, so cookies set by the response are
                    // added to it.
                    req.CookieContainer = _cookieContainer;
                }
            }
            return req;
        }
        /// <summary>
        /// This method is used to authenticate the expiring lsacookie cookie
        /// It create a HTTP GET request to the /lsaauthrefresh url and in response the 
        /// refreshed cookie will be returned. The UserLoggedInThroughSAA API can be used to make
        /// sure on authentication error after reauthentication. 
        /// </summary>
        private void AuthenticateCookie()
        {
            // The lca refresh runs before the lsa one; since each call rebuilds
            // m_cookieCollection, the snapshot kept is the one read after the lsa refresh.
            string lcaAuthRefreshUrl = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("lcaAuthRefreshUrl");
            string lsaAuthRefreshUrl = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("lsaAuthRefreshUrl");
            RefreshForAuth(lcaAuthRefreshUrl);
            RefreshForAuth(lsaAuthRefreshUrl);
        }
        /// <summary>
        /// Updates the auth cookie from the server.
        /// </summary>
        /// <param name="authRefreshUrl"></param>
        private void RefreshForAuth(string authRefreshUrl)
        {
            // A failure here throws WebException out through AuthenticateCookie to HttpPost,
            // leaving m_shouldGetJSessionData true so the next post tries again.
            HttpWebRequest authRefreshReq = WebRequest.Create(authRefreshUrl) as HttpWebRequest;
            // Uses the stored container when there is one, so cookies set by the refresh response
            // are kept there; otherwise a throwaway container collects them.
            CookieContainer _cookieContainer = CookieHelper.GetUriCookieContainer(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("LNRMCookieUri")));
            if (_cookieContainer != null)
            {
                authRefreshReq.CookieContainer = _cookieContainer;
            }
            else
            {
                authRefreshReq.CookieContainer = new CookieContainer();
            }
            // The response is needed only for the cookies it sets; its body is not read.
            HttpWebResponse authRefreshResp = authRefreshReq.GetResponse() as HttpWebResponse;
            authRefreshResp.Close();
            m_cookieCollection = new CookieCollection();
            // Collects the cookies the container holds for BaseUrl followed by the
            // AuthCookieDomainUrl value.
            foreach (Cookie cookie in authRefreshReq.CookieContainer.GetCookies(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.BaseUrl + TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("AuthCookieDomainUrl"))))
            {
                m_cookieCollection.Add(cookie);
            }           
            m_shouldGetJSessionData = false;
        }
        /// <summary>
        /// Resets flag which indicate jsession data is re-evaluated after m_jSessionTimer's specified time.
        /// </summary>
        /// <param name="sender">the source of the timer</param>
        /// <param name="e"><link cref="System.Timers.ElapsedEventArgs"></link>Event data for timer elapsing event</param>
        private void jSessionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only raises the flag; HttpPost performs the refresh on its next call.
            m_shouldGetJSessionData = true;                        
        }

        /// <summary>
        /// HTTPs the get.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns></returns>
        /// <exception cref="TelbenoServiceException"></exception>
        private string HttpGet(string uri)
        {
            // Sends a GET and checks the reply for an LSA error. On the first error, a URI without
            // configid=<current id> gets that parameter and is retried; a URI that already has it
            // triggers RetrieveConfig with the startup caller, the old id is replaced by the new
            // ConfigId, and it is retried. A second error throws TelbenoServiceException with the
            // ConnectionError text, so at most two requests are made.
            bool isErrorOccured = false;
            bool retry = false;
            string result = null;
            string configurationId = null;
            int count = 0;
            try
            {
                do {
                    result = null;
                    // Captured each pass so the replacement below uses the id that was sent, even
                    // after RetrieveConfig changes ConfigId.
                    configurationId = ConfigId;
                    retry = false;
                    // lmoversion is appended only once; the character class also accepts a bar
                    // before the name. e.g. ".../x" becomes ".../x?lmoversion=3.2.145" and
                    // ".../x?q=a" becomes ".../x?q=a&lmoversion=3.2.145".
                    if (!string.IsNullOrEmpty(LmoVersion) && !Regex.IsMatch(uri, @"[&|?]lmoversion="))
                    {
                        uri += uri.Contains('?') ? "&lmoversion=" + LmoVersion : "?lmoversion=" + LmoVersion;
                        AddInTrace.WriteLine("lmoversion: " + LmoVersion);
                    }

                    AddInTrace.WriteLine("Query string: " + uri);

                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                    req.ContentType = "application/x-www-form-urlencoded";

                    req.Method = WebRequestMethods.Http.Get;
                    // Uses the stored container for LNRMCookieUri when there is one, so response
                    // cookies land there too.
                    CookieContainer _cookieContainer = CookieHelper.GetUriCookieContainer(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("LNRMCookieUri")));
                    if (_cookieContainer != null)
                    {
                        req.CookieContainer = _cookieContainer;
                    }

                    WebResponse resp = req.GetResponse();
                    if (resp == null)
                        return null;
                    // The body is read and trimmed; a null stream yields null, which counts as an
                    // error reply below.
                    result = ReadResponseFromResponseStream(resp.GetResponseStream());
                    resp.Close();
                    AddInTrace.WriteLine("Result: " + result);
                    // Error means an empty body or a root element named error; a non-XML body
                    // throws XmlException out of this method unwrapped.
                    if (ErrorInLsaResponse(result))
                    {
                        if (count < 1)
                        {
                            // e.g. with ConfigId "7", ".../x?q=a&lmoversion=v" becomes
                            // ".../x?q=a&lmoversion=v&configid=7" for the retry.
                            if (!Regex.IsMatch(uri, @"(?<separator>[&|?])configid=" + configurationId))
                            {
                                uri += uri.Contains('?') ? "&configid=" + configurationId : "?configid=" + configurationId;
                            }
                            else
                            {
                                // The URI already carried the current id, so the configuration is
                                // refreshed through VCM before retrying with the new id.
                                RetrieveConfig(VCMCaller.StartupVcmCaller);
                                uri = UpdateConfigIdInLsaLink(uri, configurationId);
                            }
                            retry = true;
                            count++;

                        }
                        else
                        {
                            // After the one retry, a further error ends the loop and throws below.
                            isErrorOccured = true;
                            retry = false;
                        }

                    }

                }
                while (retry);
            }
            catch (WebException ex)
            {
                throw new TelbenoServiceException(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("ConnectionError"), ex);
            }
            catch (TelbenoServiceException ex)
            {   
                AddInTrace.WriteException(ex);
                throw;
            }
            // LSA service can send error responses (with status code 200) when it encounters a user specific error. 
            // such responses will be in the following format
            //<error><code>10078</code><description>Invalid UI ID.</description><fix>Invalid UI ID for this request.</fix><source
            //</error>
            //so it is good to check all responses for this kind of error

            if (isErrorOccured)
                throw new TelbenoServiceException(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleBrandValue("ConnectionError"));
            return result;
        }
        /// <summary>
        /// Return true if response is null or empty or has an "error" root element
        /// Return false otherwise
        /// </summary>
        /// <param name="response">The output of LSA call</param>
        /// <returns><c>true</c> if [is error in response] [the specified response]; otherwise, <c>false</c>.</returns>
        private static bool ErrorInLsaResponse(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return true;
            }
            // A body that is not XML throws XmlException; Element on the document only sees the
            // root.
            XDocument doc = XDocument.Parse(response);
            if (doc.Element("error") != null)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// update the config Id part of given URL with the config id received from VCM response
        /// </summary>
        /// <param name="link">URL which contain the expired config parameter</param>
        /// <returns>Link with updated config Id</returns>
        private string UpdateConfigIdInLsaLink(string link, string oldConfigId)
        {
            if (string.IsNullOrEmpty(link))
            {
                return null;
            }
            // The named group keeps the separator, e.g. "?q=a&configid=7" with old id 7 and
            // ConfigId 9 becomes "?q=a&configid=9".
            return Regex.Replace(link, @"(?<separator>[&|?])configid=" + oldConfigId, @"${separator}configid=" + ConfigId);
        }

        /// <summary>
        /// Gets the office configuration using HTTP get.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TelbenoServiceException"></exception>
        private string HttpGetOfficeConfig(out bool isResponseModified)
        {
            // Load the configuration from file
            TelbenoVcmConfiguration.Current.LoadConfigFromDisk();

            // Returns the VCM reply, locally rebuilt data, or an empty string. isResponseModified
            // is true whenever VCMMgr returned a reply, even the text "Not Modified", and false
            // after a logged ServerException or an HTTP 304; only those false cases trigger the
            // ETag retry in RetrieveConfig.
            string responseXml = string.Empty;
            isResponseModified = false;
            XmlNodeList productIdIter = null;
            string filepath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionConfig.xml";

            if (File.Exists(filepath))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(filepath);
                // The product id comes from the first VCMProductId element; if the file is absent
                // productIdIter stays null and the indexing below throws NullReferenceException,
                // which none of the catches handle.
                productIdIter = xmlDocument.GetElementsByTagName("VCMProductId");
            }

            VCMMgr vcmManager;
            VCMData vcmRequest;
            try
            {
                // Recreate the manager every time. In case we get disconnected or get a new
                // ConfigId or BuildVersion,
                // we'll need a new instance.
                vcmManager = new VCMMgr();
                vcmRequest = new VCMData();
                vcmRequest.ProductId = productIdIter[0].InnerText;
                vcmRequest.BuildVersion = this.LmoVersion;
                vcmRequest.ETagId = this.ETagId;
                vcmRequest.Instrumentationdata = populateInstrumentationData("vcm");
                Version lniAssemblyVersion = new Version(Settings.Default.LNIVersion);
                vcmRequest.LNIVersion = lniAssemblyVersion.Major.ToString() + "." + lniAssemblyVersion.Minor.ToString();
                responseXml = vcmManager.RetrieveConfig(vcmRequest);

                isResponseModified = true;
                // When VCM answers "Not Modified" and nothing is loaded yet, the reply is rebuilt
                // from VersionData.xml and the stored configuration.
                if (responseXml == "Not Modified" && !TelbenoVcmConfiguration.Current.ConfigLoaded)
                {
                    responseXml = ReadVersionDataFromVersionDataXml();
                }

                AddInTrace.WriteLine("HttpGetOfficeConfig Result: " + responseXml);
            }
            catch (ServerException se)
            {
                // A server error is only logged; the empty reply and isResponseModified false are
                // returned.
                AddInTrace.WriteException(se);
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws WebException for a 304 reply, so Not Modified is detected
                // here as a protocol error.
                if (ex.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
                    if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.NotModified)
                    {
                        AddInTrace.WriteLine("HttpGetOfficeConfig Result: HTTP Status 304, Not Modified");
                        // Returns the empty string when configuration is already loaded, or the
                        // locally rebuilt data otherwise; isResponseModified stays false.
                        if (!TelbenoVcmConfiguration.Current.ConfigLoaded)
                        {
                            responseXml = ReadVersionDataFromVersionDataXml();
                        }
                        return responseXml;
                    }
                }

                AddInTrace.WriteException(ex);
                // Any other web error is logged and wrapped.
                throw new TelbenoServiceException(ex);
            }
            catch (TelbenoServiceException ex)
            {
                AddInTrace.WriteException(ex);
                throw;
            }

            return responseXml;
        }

        private string ReadVersionDataFromVersionDataXml()
        {
            // Rebuilds a reply from disk: the VersionData.xml document with a copy of the stored
            // configuration element appended to its root, so CheckIfConfigHasUpdated finds a
            // configuration element in it. Returns null when VersionData.xml is absent.
            string filePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionData.xml";
            
            XDocument VersionDataXmlDoc = null;
            if (!(File.Exists(filePath)))
            {
                return null;
            }
            
            // Loads Config.xml if needed; that read can throw TelbenoServiceException.
            if (m_configDocument == null)
            {
                ReadConfigFromDisk();
            }
            
            using (FileStream versionDataFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                VersionDataXmlDoc = XDocument.Load(versionDataFile);
            }
            
            if (m_configDocument != null)
            {
                // Element on the document only matches the root, so a configuration element is
                // copied only when it is the root of m_configDocument.
                XElement configElement = m_configDocument.Element("configuration");
                if (configElement != null)
                {
                    VersionDataXmlDoc.Root.Add(new XElement(configElement));
                }
            }

            AddInTrace.WriteLine("ReadVersionDataFromVersionDataXml: Loading version data and config from version data and config XML");
            return VersionDataXmlDoc.ToString();
        }

        /// <summary>
        /// Reads the response from response stream.
        /// </summary>
        /// <param name="responseStream">The response stream.</param>
        /// <returns></returns>
        /// <exception cref="TelbenoServiceException"></exception>
        private static string ReadResponseFromResponseStream(Stream responseStream)
        {
            string result = null;
            if (responseStream == null)
            {
                return result;
            }
            try
            {
                StreamReader reader = new StreamReader(responseStream);
                // The reader detects the encoding from a byte order mark and otherwise reads
                // UTF-8; leading and trailing whitespace is trimmed.
                result = reader.ReadToEnd().Trim();
            }
            catch (ArgumentException ex)
            {
                AddInTrace.WriteException(ex);
                throw new TelbenoServiceException("Exception occurred while posting to web service.", ex);
            }
            catch (IOException ex)
            {
                AddInTrace.WriteException(ex);
                throw new TelbenoServiceException("Exception occurred while posting to web service.", ex);
            }
            catch (OutOfMemoryException ex)
            {
                AddInTrace.WriteException(ex);
                throw new TelbenoServiceException("Exception occurred while posting to web service.", ex);
            }

            return result;
        }

        /// <summary>
        /// To build citations based on the configuration XML provided
        /// </summary>
        /// <param name="xContext"></param>
        /// <returns></returns>
        private Collection<ICitation> BuildCitations(XElement xContext, TelbenoDocument telbenoDoc, List<DTCitations> dtCitesList = null)
        {
            // Builds one Citation per ln-cite under ln-citations. With dtCitesList, each cite's id
            // attribute indexes the list for its story range and full text, and URLs are always
            // extracted; without it, offsets come from the cite's offsets attribute and URL
            // extraction depends on BackgroundWithDUI.
            Collection<ICitation> citations = new Collection<ICitation>();
            StringBuilder citationBuilder = new StringBuilder();
            IEnumerable<XElement> citeIterator = xContext.Descendants("ln-citations").Elements("ln-cite");

            IEnumerable<XElement> citDataIterator = xContext.Descendants("Data");

            // m_configDocument must hold a Page with Id case and one with Id report, each with a
            // Section carrying a Url attribute; otherwise First throws InvalidOperationException,
            // which reaches Analyze's caller unwrapped.
            XElement caseQueryElement = m_configDocument.Descendants("Page").Where(node => node.Attribute("Id").Value == "case").First();
            string caseUrlId = caseQueryElement.Descendants("Section").First().Attribute("Url").Value;

            XElement reportQueryElement = m_configDocument.Descendants("Page").Where(node => node.Attribute("Id").Value == "report").First();
            string shepUrlId = reportQueryElement.Descendants("Section").First().Attribute("Url").Value;

            foreach (XElement cite in citeIterator)
            {
                Citation citation = null;
                if (dtCitesList != null)
                {
                    int index = System.Convert.ToInt32(cite.Attribute("id").Value);
                    // A cite whose id is not below the list count is skipped and not added, e.g. a
                    // list of 3 and id 3.
                    if (dtCitesList.Count > index)
                    {
                    DTCitations dtCite = dtCitesList[index];
                    // The Story text must name a WdStoryType member; Enum.Parse throws
                    // ArgumentException otherwise.
                    StoryType storyType = new StoryType()
                            {
                                End = dtCite.End,
                                Start = dtCite.Start,
                                WordStoryType = (WdStoryType)Enum.Parse(typeof(WdStoryType), dtCite.Story)
                            };

                        citation = CreateCitation(telbenoDoc, citationBuilder, cite, storyType, dtCite);
                        citations.Add(citation);
                        // ExtractCitationURLS requires a Data element inside the cite, so on this
                        // path every cite in range must carry one.
                        ExtractCitationURLS(cite, citation, caseUrlId, shepUrlId);
                    }
                }
                else
                {
                    citation = CreateCitation(telbenoDoc, citationBuilder, cite, null);
                    string dataCenterUI = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("BackgroundWithDUI");
                    // && binds tighter than ||: URLs are extracted when the value is "true", or
                    // when it is "false" and the reply holds at least one Data element; any other
                    // value skips extraction.
                    if (dataCenterUI == "true" || dataCenterUI == "false" && citDataIterator.Count() > 0)
                    {
                        ExtractCitationURLS(cite, citation, caseUrlId, shepUrlId);
                    }
                    citations.Add(citation);
                }
            }
            return citations;
        }

        private static Citation CreateCitation(TelbenoDocument telbenoDoc, StringBuilder citationBuilder,
            XElement cite, StoryType dtStoryType = null, DTCitations dtCite = null)
        {
            // Every attribute read below must be present on the cite; a missing one throws
            // NullReferenceException on .Value.
            Citation citation = new Citation();
            if (dtCite != null)
            {
                citation.GetCitedDocsFullText = string.IsNullOrEmpty(dtCite.FullText) ? string.Empty : dtCite.FullText;
            }
            citation.CaseName = cite.Attribute("casename").Value;
            citation.Display = cite.Attribute("display").Value;
            citationBuilder.Append(citation.Display);
            citationBuilder.Append(";");
            citation.Link = cite.Attribute("link").Value;
            citation.Name = cite.Attribute("name").Value;
            citation.CountryCode = cite.Attribute("countryCode").Value;
            citation.Type = cite.Attribute("type").Value;
            citation.Reporter = cite.Attribute("reporter").Value;
            // signal must be an integer string.
            citation.Signal = Convert.ToInt32(cite.Attribute("signal").Value, CultureInfo.CurrentCulture);
            citation.FallBack = cite.Attribute("fallback").Value;
            citation.ParallelCites = cite.Attribute("parallelcites").Value;
            string offsets = cite.Attribute("offsets").Value;
            citation.InitOffsets();

            if (dtStoryType != null)
            {
                // A story range gives one offset, e.g. Start 10 and End 25 give position 10 and
                // length 15.
                citation.Offsets.Add(new Offset
                                    {
                                        WordStoryType = dtStoryType,
                                        Position = dtStoryType.Start,
                                        Length = (dtStoryType.End - dtStoryType.Start)
                                    });
            }
            else
            {
                // offsets is comma-separated position:length pairs, e.g. "12:5,40:7" gives offsets
                // at 12 and 40 with lengths 5 and 7; pieces without a colon are skipped, and
                // GetStoryType maps each position to its story.
                foreach (string s in offsets.Split(','))
                {
                    string[] res = s.Split(':');
                    if (res.Count() > 1)
                    {
                        int position = Convert.ToInt32(res[0], CultureInfo.CurrentCulture);
                        StoryType storyType = telbenoDoc.GetStoryType(position);
                        citation.Offsets.Add(new Offset
                                                    {
                                                        WordStoryType = storyType,
                                                        Position = position,
                                                        Length = Convert.ToInt32(res[1], CultureInfo.CurrentCulture)
                                                    });

                    }
                }
            }
            return citation;
        }

        private static void ExtractCitationURLS(XElement cite, Citation citation, string caseUrlId, string shepUrlId)
        {

            // The cite needs a Data element; inside it, the first nested Data with Page case
            // supplies CiteUrl from its Datum whose Id equals caseUrlId, and the first with Page
            // report supplies ShepardReportUrl the same way.
            XElement dataElement = cite.Descendants("Data").First();
            // Every nested Data element needs a Page attribute, since it is read for each
            // candidate.
            IEnumerable<XElement> caseQuery = dataElement.Descendants("Data").Where(node => node.Attribute("Page").Value == "case");
            if (caseQuery != null && caseQuery.Count() > 0)
            {
                XElement caseDataElement = caseQuery.First();
                IEnumerable<XElement> caseElementIterator = caseDataElement.Descendants("Datum");
                IEnumerable<XElement> caseTypeIterator = from node in caseElementIterator
                                                         where node.Attribute("Id").Value == caseUrlId
                                                         select node;
                // First throws InvalidOperationException when no Datum has the configured Id.
                XElement caseElement = caseTypeIterator.First();
                citation.CiteUrl = caseElement.Value;
            }

            IEnumerable<XElement> shepardsQuery = dataElement.Descendants("Data").Where(node => node.Attribute("Page").Value == "report");
            if (shepardsQuery != null && shepardsQuery.Count() > 0)
            {
                XElement shepardsDataElement = shepardsQuery.First();
                IEnumerable<XElement> shepardsElementIterator = shepardsDataElement.Descendants("Datum");
                IEnumerable<XElement> getShepardsIterator = from node in shepardsElementIterator
                                                            where node.Attribute("Id").Value == shepUrlId
                                                            select node;

                XElement shepardsElement = getShepardsIterator.First();
                citation.ShepardReportUrl = shepardsElement.Value;
            }
        }

        private static Collection<Entity> BuildEntities(XElement xContext, TelbenoDocument telbenoDoc)
        {
            // Builds one Entity per ln-entity under ln-entities; each needs display, id, type,
            // userText and offsets, and NZ Company entities also need companyurl and companytype.
            Collection<Entity> entities = new Collection<Entity>();
            IEnumerable<XElement> entityIterator = xContext.Descendants("ln-entities").Elements("ln-entity");

            foreach (XElement link in entityIterator)
            {
                Entity entity = new Entity();
                entity.Display = link.Attribute("display").Value;
                entity.Id = link.Attribute("id").Value;
                entity.EntityType = link.Attribute("type").Value;
                entity.UserText = link.Attribute("userText").Value;

                if (entity.EntityType.Equals("Company") && TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("Adaptation").Equals("NZ"))
                {
                    entity.Companyurl = link.Attribute("companyurl").Value;
                    entity.companytype = link.Attribute("companytype").Value;
                }

                // Added before its offsets are filled; the same object is filled below, so the
                // collection sees them.
                entities.Add(entity);
                string offsets = link.Attribute("offsets").Value;
                entity.InitOffsets(new Collection<Offset>());
                // Offsets parse as in CreateCitation, e.g. "3:4" gives position 3 and length 4.
                foreach (string s in offsets.Split(','))
                {
                    string[] res = s.Split(':');
                    if (res.Count() > 1)
                    {
                        int position = Convert.ToInt32(res[0], CultureInfo.CurrentCulture);

                        StoryType storyType = telbenoDoc.GetStoryType(position);
                        entity.Offsets.Add(new Offset
                                           {
                                               WordStoryType = storyType,
                                               Position = position,
                                               Length = Convert.ToInt32(res[1], CultureInfo.CurrentCulture)
                                           });
                    }
                }
            }
            return entities;
        }

        private static Collection<CiteContext> BuildCiteContext(XElement xContext)
        {
            // Produces one CiteContext per cite-context-page under each cite-context-pages
            // element, taking the signal from the enclosing pages element, e.g. two pages elements
            // with three pages each give six contexts.
            Collection<CiteContext> contexts = new Collection<CiteContext>();
            IEnumerable<XElement> pagesIter = xContext.Descendants("cite-context").Elements("cite-context-pages");
            foreach (XElement page in pagesIter)
            {
                IEnumerable<XElement> subPages = page.Descendants("cite-context-page");
                foreach (XElement subPage in subPages)
                {
                    CiteContext context = new CiteContext();
                
                    // signal, end, number and start must be integer strings, and href must be
                    // present.
                    context.Signal = Convert.ToInt32(page.Attribute("signal").Value, CultureInfo.CurrentCulture);
                    // Fetch data from sub page
                    context.End = Convert.ToInt32(subPage.Attribute("end").Value, CultureInfo.CurrentCulture);
                    context.Href = subPage.Attribute("href").Value;
                    context.Number = Convert.ToInt32(subPage.Attribute("number").Value, CultureInfo.CurrentCulture);
                    context.Start = Convert.ToInt32(subPage.Attribute("start").Value, CultureInfo.CurrentCulture);
                    contexts.Add(context);
                }
                
            }
            return contexts;
        }

        #endregion Methods

        #region IDisposable Members

        public void Dispose()
        {
            // Disposes the timer and suppresses the finalizer, which would otherwise run
            // Dispose(false).
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Only the timer is released, and only on the explicit path.
            if (!this.m_disposed)
            {
                if (disposing)
                {
                    if (m_jSessionTimer != null)
                    {
                        m_jSessionTimer.Dispose();
                    }
                }
            }

            // Set on both paths, so a second call does nothing.
            this.m_disposed = true;
        }

        #endregion
    }
}
