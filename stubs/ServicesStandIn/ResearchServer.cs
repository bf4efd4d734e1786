// Stand-in for the research HTTP servers (data service, LSA data and preferences, citation lookup,
// VCM, sign-in and auth refresh, cited documents and deliveries). Every answer is computed from the
// request and StandInData.xml.
namespace Telbeno.Zalsatia.StandIn
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Runtime.Serialization;
  using System.Runtime.Serialization.Json;
  using System.Security.Cryptography;
  using System.Text;
  using System.Threading;
  using System.Web;
  using System.Xml.Linq;
  using LN.LMO.LNI.Shared.Contracts.Data;
  using Telbeno.Zalsatia.Common;

  /// <summary>Answers the research servers' requests on one HttpListener prefix.</summary>
  public class ResearchServer
  {
    #region Private Members
    /// <summary>A case or entity of the data file.</summary>
    private class Item
    {
      public string Id;
      public string Name;
      public string Citation;
      public string Type;
      public string Source;
      public string Signal;
      public string Text;

      /// <summary>What stands for the item in a text: a case's citation, an entity's name.</summary>
      public string Key
      {
        get { return Citation ?? Name; }
      }
    }

    private static readonly string[] SessionCookies = { "PC", "AA", "KPI", "LNAUTH", "LNAUTHZ", "TC", "lnclient", "GS", "IT" };

    private readonly HttpListener m_listener = new HttpListener();
    private readonly string m_baseUrl;
    private readonly XElement m_data;
    private readonly List<Item> m_items;
    private readonly Dictionary<string, int> m_deliveryPolls = new Dictionary<string, int>();
    #endregion

    #region Constructor
    /// <summary>Serves the research servers at the base URL, and the auth refresh also at its own URL (a separate server, as it is in use).</summary>
    public ResearchServer(string baseUrl, string authBaseUrl, XElement data)
    {
      m_baseUrl = baseUrl.TrimEnd('/');
      m_data = data;
      m_items = data.Elements("case").Select(c => new Item { Id = (string)c.Attribute("citation"), Name = (string)c.Attribute("name"), Citation = (string)c.Attribute("citation"), Type = "case", Source = "cases", Signal = (string)c.Attribute("signal"), Text = (string)c.Attribute("text") })
        .Concat(data.Elements("entity").Select(e => new Item { Id = (string)e.Attribute("id"), Name = (string)e.Attribute("name"), Type = (string)e.Attribute("type"), Source = (string)e.Attribute("source"), Text = (string)e.Attribute("text") }))
        .ToList();
      m_listener.Prefixes.Add(m_baseUrl + "/");
      m_listener.Prefixes.Add(authBaseUrl.TrimEnd('/') + "/");
    }
    #endregion

    #region Public Methods
    public void Start()
    {
      m_listener.Start();
      new Thread(() =>
      {
        while (true)
        {
          HttpListenerContext context = m_listener.GetContext();
          ThreadPool.QueueUserWorkItem(state => Handle(context));
        }
      }) { IsBackground = true }.Start();
    }
    #endregion

    #region Request Handling
    /// <summary>Answers one request; one it cannot read gets a server error (500).</summary>
    private void Handle(HttpListenerContext context)
    {
      HttpListenerRequest request = context.Request;
      HttpListenerResponse response = context.Response;
      string body;
      try
      {
        body = Route(request, response);
      }
      catch (Exception ex)
      {
        response.StatusCode = 500;
        body = "<error><description>" + SecurityElementEscape(ex.Message) + "</description></error>";
      }
      Program.Log("{0} {1} -> {2}", request.HttpMethod, request.Url.PathAndQuery, response.StatusCode);
      // Each answer closes its connection, as the client leaves some responses unclosed.
      response.KeepAlive = false;
      byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
      response.ContentLength64 = bytes.Length;
      response.OutputStream.Write(bytes, 0, bytes.Length);
      response.Close();
    }

    private string Route(HttpListenerRequest request, HttpListenerResponse response)
    {
      NameValueCollection query = request.QueryString;
      string path = request.Url.AbsolutePath;
      switch (path)
      {
        case "/data/suggest":
          SuggestRequest suggest = Read<SuggestRequest>(request);
          return Results(suggest.PageId, m_items.Where(i => Starts(i.Name, suggest.SearchTerm) || Starts(i.Citation, suggest.SearchTerm)));
        case "/data/search":
          SearchRequest search = Read<SearchRequest>(request);
          return Results(search.PageId, Matches(search.SearchTerm));
        case "/data/precedents":
          CasesAndFormsRequest precedents = Read<CasesAndFormsRequest>(request);
          return Results(precedents.PageId, m_items.Where(i => i.Type == "case" && Contains(i.Text, precedents.SearchTerm)));
        case "/data/reloadbackground":
          BackgroundRequest reload = Read<BackgroundRequest>(request);
          return Results("background", Found(PlainText(reload.HtmlText), reload.EntitySourceNames).Select(f => f.Item1).Distinct());
        case "/data/entitiescitations":
          BackgroundRequest background = Read<BackgroundRequest>(request);
          return Background(PlainText(background.HtmlText), background.EntitySourceNames);
        case "/data/background":
          return EntityData(Read<EntityRequest>(request));
        case "/data/updatedcitations":
          return ShepLinks(Read<BackgroundRequest>(request).HtmlText);
        case "/lsa/data":
          return CurrentConfigId(query) ? Results(query["pageid"], Matches(query["q"])) : LsaError();
        case "/lsa/preferences":
          XElement preferences = m_data.Elements("userpreferences").FirstOrDefault(p => (string)p.Attribute("user") == query["user"]);
          return CurrentConfigId(query) && preferences != null ? new XElement("Preferences", preferences.Elements()).ToString() : LsaError();
        case "/lsa/citations":
          return Citations(request, response);
        case "/auth/lcarefresh":
        case "/auth/lsarefresh":
          SetCookie(response, path == "/auth/lcarefresh" ? "LCAAUTH" : "LSAAUTH");
          return string.Empty;
        case "/citationservice/citationdata":
          return CitationData(request);
        case "/signin":
          foreach (string name in SessionCookies)
          {
            SetCookie(response, name);
          }
          return "<html><body>Signed in (" + SecurityElementEscape(query["version"]) + ")</body></html>";
        case "/documents":
          return CitedDocument(request, response);
        case "/delivery":
          return Delivery(request);
        case "/download":
          Item delivered = Case(query["doc"]);
          response.StatusCode = !SignedIn(request) ? 401 : delivered == null ? 404 : 200;
          return response.StatusCode == 200 ? delivered.Text : string.Empty;
        default:
          if (path.StartsWith("/vcm/", StringComparison.Ordinal))
          {
            return Vcm(request, response);
          }
          response.StatusCode = 404;
          return string.Empty;
      }
    }
    #endregion

    #region Research
    private IEnumerable<Item> Matches(string term)
    {
      return m_items.Where(i => Contains(i.Name, term) || Contains(i.Citation, term));
    }

    private Item Case(string term)
    {
      return m_items.FirstOrDefault(i => i.Type == "case" && (Contains(i.Citation, term) || Contains(i.Name, term)));
    }

    /// <summary>One Data element holding a Datum for each item.</summary>
    private static string Results(string page, IEnumerable<Item> items)
    {
      return new XElement("Results", new XElement("Data", new XAttribute("Page", page ?? string.Empty),
        items.Select(i => new XElement("Datum", new XAttribute("Id", i.Key), new XAttribute("Type", i.Type), i.Name)))).ToString();
    }

    /// <summary>Each place a case's citation, or an entity of a named source, stands in the text.</summary>
    private List<Tuple<Item, int>> Found(string text, string sourceNames)
    {
      string[] sources = (sourceNames ?? string.Empty).Split('|');
      List<Tuple<Item, int>> found = new List<Tuple<Item, int>>();
      foreach (Item item in m_items.Where(i => sources.Contains(i.Source)))
      {
        for (int position = text.IndexOf(item.Key, StringComparison.Ordinal); position >= 0; position = text.IndexOf(item.Key, position + 1, StringComparison.Ordinal))
        {
          found.Add(Tuple.Create(item, position));
        }
      }
      return found.OrderBy(f => f.Item2).ToList();
    }

    /// <summary>The citations and entities of a text, with their offsets, each cite's Data and its cite-context pages.</summary>
    private string Background(string text, string sourceNames)
    {
      var found = Found(text, sourceNames).GroupBy(f => f.Item1).ToList();
      List<IGrouping<Item, Tuple<Item, int>>> cites = found.Where(g => g.Key.Type == "case").ToList();
      return new XElement("ln-response",
        new XElement("ln-fragments",
          new XElement("ln-citations", cites.Select((g, index) => Cite(g.Key, index, string.Join(",", g.Select(f => f.Item2 + ":" + g.Key.Key.Length))))),
          new XElement("ln-entities", found.Where(g => g.Key.Type != "case").Select(g => new XElement("ln-entity",
            new XAttribute("id", g.Key.Id), new XAttribute("display", g.Key.Name), new XAttribute("type", g.Key.Type),
            new XAttribute("userText", g.Key.Name), new XAttribute("offsets", string.Join(",", g.Select(f => f.Item2 + ":" + g.Key.Name.Length))))))),
        new XElement("cite-context", cites.Select(g => new XElement("cite-context-pages", new XAttribute("signal", g.Key.Signal),
          g.Select((f, number) => new XElement("cite-context-page", new XAttribute("start", f.Item2), new XAttribute("end", f.Item2 + g.Key.Key.Length),
            new XAttribute("href", DocumentUrl(g.Key)), new XAttribute("number", number + 1))))))).ToString();
    }

    private XElement Cite(Item item, int index, string offsets)
    {
      return new XElement("ln-cite", new XAttribute("id", index), new XAttribute("casename", item.Name), new XAttribute("display", item.Name + ", " + item.Citation),
        new XAttribute("link", DocumentUrl(item)), new XAttribute("name", item.Name), new XAttribute("countryCode", "US"), new XAttribute("type", "case"),
        new XAttribute("reporter", item.Citation.Split(' ')[1]), new XAttribute("signal", item.Signal), new XAttribute("fallback", string.Empty),
        new XAttribute("parallelcites", string.Empty), new XAttribute("offsets", offsets),
        new XElement("Data", CaseData(item)));
    }

    /// <summary>A case's Data for the "case" and "report" pages, under the Datum ids of the configuration's Sections.</summary>
    private IEnumerable<XElement> CaseData(Item item)
    {
      return new[] { "case", "report" }.Select(page => new XElement("Data", new XAttribute("Page", page),
        new XElement("Datum", new XAttribute("Id", SectionUrlId(page)), page == "case" ? DocumentUrl(item) : m_baseUrl + "/documents?q=" + Uri.EscapeDataString(item.Citation) + "&report=true"),
        new XElement("Datum", new XAttribute("Id", "Name"), item.Name),
        new XElement("Datum", new XAttribute("Id", "Signal"), item.Signal)));
    }

    private string SectionUrlId(string page)
    {
      return (string)Configuration().Elements("Page").First(p => (string)p.Attribute("Id") == page).Element("Section").Attribute("Url");
    }

    private string DocumentUrl(Item item)
    {
      return m_baseUrl + "/documents?q=" + Uri.EscapeDataString(item.Key);
    }

    /// <summary>A case's nested Data, or an entity's Data, for the request's page.</summary>
    private string EntityData(EntityRequest request)
    {
      if (request.CitationFlag == "True")
      {
        Item item = Case(request.Display);
        return new XElement("Results", item == null ? null : new XElement("Data", new XAttribute("Page", request.EntityType == string.Empty ? "case" : request.EntityType), CaseData(item))).ToString();
      }
      Item entity = m_items.FirstOrDefault(i => i.Type == request.EntityType && string.Equals(i.Name, request.Display, StringComparison.OrdinalIgnoreCase));
      return new XElement("Results", entity == null ? null : new XElement("Data", new XAttribute("Page", entity.Type),
        new XElement("Datum", new XAttribute("Id", "Name"), entity.Name), new XElement("Datum", new XAttribute("Id", "Text"), entity.Text))).ToString();
    }

    /// <summary>The current signal of each citation of a "|" list.</summary>
    private string ShepLinks(string citations)
    {
      return new XElement("ln-sheplinks", citations.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(citation =>
      {
        Item item = m_items.FirstOrDefault(i => i.Citation == citation);
        return new XElement("ln-sheplink", new XAttribute("originalcitetext", citation), new XAttribute("hasshepsignal", item != null), new XAttribute("shepsignal", item == null ? "-404" : item.Signal));
      })).ToString();
    }

    /// <summary>The posted citations that are known, each under its index in the list; needs the LSA auth cookie.</summary>
    private string Citations(HttpListenerRequest request, HttpListenerResponse response)
    {
      if (request.Cookies["LSAAUTH"] == null)
      {
        response.StatusCode = 401;
        return string.Empty;
      }
      NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
      string[] citations = form["citations"].Split(new[] { form["delimiter"] }, StringSplitOptions.None);
      return new XElement("ln-response", new XElement("ln-fragments", new XElement("ln-citations",
        citations.Select((citation, index) => new { Item = m_items.FirstOrDefault(i => i.Citation == citation), Index = index })
          .Where(c => c.Item != null).Select(c => Cite(c.Item, c.Index, string.Empty))))).ToString();
    }

    /// <summary>Decrypts the posted terms and answers each with the case it names, or empty.</summary>
    private string CitationData(HttpListenerRequest request)
    {
      DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Dictionary<string, string>));
      Dictionary<string, string> terms = (Dictionary<string, string>)serializer.ReadObject(request.InputStream);
      Dictionary<string, string> answers = terms.ToDictionary(term => Decrypt(term.Key), term =>
      {
        Item item = Case(Decrypt(term.Value));
        return item == null ? string.Empty : item.Name + ", " + item.Citation;
      });
      using (MemoryStream output = new MemoryStream())
      {
        serializer.WriteObject(output, answers);
        return Encoding.UTF8.GetString(output.ToArray());
      }
    }

    /// <summary>The text of the case a search term names; needs the session cookies.</summary>
    private string CitedDocument(HttpListenerRequest request, HttpListenerResponse response)
    {
      Item item = Case(request.QueryString["q"]);
      response.StatusCode = !SignedIn(request) ? 401 : item == null ? 404 : 200;
      return response.StatusCode == 200 ? "<html><body>" + HttpUtility.HtmlEncode(item.Text) + "</body></html>" : string.Empty;
    }

    /// <summary>A delivery: a refresh URL for its first two polls, then the download URL; a POST records and answers its note.</summary>
    private string Delivery(HttpListenerRequest request)
    {
      string document = request.QueryString["doc"];
      if (request.HttpMethod == "POST")
      {
        return new XElement("delivery", new XElement("document", document), new XElement("note", HttpUtility.UrlDecode(request.QueryString["note"] ?? string.Empty))).ToString();
      }
      int polls;
      lock (m_deliveryPolls)
      {
        m_deliveryPolls.TryGetValue(document, out polls);
        m_deliveryPolls[document] = ++polls;
      }
      return polls <= 2
        ? new XElement("delivery", new XElement("refreshURL", m_baseUrl + "/delivery?doc=" + Uri.EscapeDataString(document))).ToString()
        : new XElement("delivery", new XElement("status", "ready"), new XElement("downloadURL", m_baseUrl + "/download?doc=" + Uri.EscapeDataString(document))).ToString();
    }
    #endregion

    #region Configuration and Version
    private XElement Configuration()
    {
      return m_data.Element("versionconfig").Element("configuration");
    }

    private bool CurrentConfigId(NameValueCollection query)
    {
      return query["configid"] == (string)Configuration().Attribute("Id");
    }

    private static string LsaError()
    {
      return "<error><code>10078</code><description>Invalid UI ID.</description></error>";
    }

    /// <summary>
    /// The version data and configuration; mandatory (2) when the request's LNI version is below the
    /// data file's minimum, else proceed (1). Answers 304 when If-None-Match is the current ETag, and
    /// a plain-text error for a product id that the data file does not name.
    /// </summary>
    private string Vcm(HttpListenerRequest request, HttpListenerResponse response)
    {
      VCMData vcm = Read<VCMData>(request);
      if (vcm.ProductId != (string)m_data.Element("versionconfig").Attribute("productid"))
      {
        return "Unknown product " + vcm.ProductId;
      }
      XElement versionConfig = new XElement(m_data.Element("versionconfig"));
      versionConfig.RemoveAttributes();
      int status = new Version(vcm.LNIVersion) < new Version((string)m_data.Element("versionconfig").Attribute("minimumlniversion")) ? 2 : 1;
      versionConfig.Element("versionupdate").SetAttributeValue("status", status);
      string eTag = "\"" + (string)Configuration().Attribute("Id") + "-" + status + "\"";
      response.AddHeader("ETag", eTag);
      if (request.Headers["If-None-Match"] == eTag)
      {
        response.StatusCode = 304;
        return string.Empty;
      }
      return versionConfig.ToString();
    }
    #endregion

    #region Helpers
    /// <summary>Sets a session cookie with a new value; added as a header, since Mono's listener sends only the last of its cookies.</summary>
    private static void SetCookie(HttpListenerResponse response, string name)
    {
      response.Headers.Add(HttpResponseHeader.SetCookie, name + "=" + Guid.NewGuid().ToString("N") + "; Path=/");
    }

    /// <summary>True when the request carries every session cookie that sign-in sets.</summary>
    private static bool SignedIn(HttpListenerRequest request)
    {
      return SessionCookies.All(name => request.Cookies[name] != null);
    }

    private static T Read<T>(HttpListenerRequest request)
    {
      return (T)new DataContractSerializer(typeof(T)).ReadObject(request.InputStream);
    }

    /// <summary>The text of posted markup, or the post itself when it is not markup.</summary>
    private static string PlainText(string text)
    {
      try
      {
        return XElement.Parse(text).Value;
      }
      catch (System.Xml.XmlException)
      {
        return text;
      }
    }

    private static bool Contains(string text, string term)
    {
      return text != null && !string.IsNullOrEmpty(term) && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool Starts(string text, string term)
    {
      return text != null && !string.IsNullOrEmpty(term) && text.StartsWith(term, StringComparison.OrdinalIgnoreCase);
    }

    private static string SecurityElementEscape(string text)
    {
      return System.Security.SecurityElement.Escape(text ?? string.Empty);
    }

    /// <summary>Reverses CommonFunctions.Encrypt: AES-256 (CBC) under the SHA-256 of the shared EncryptionKey setting, IV first.</summary>
    private static string Decrypt(string cipherText)
    {
      byte[] data = Convert.FromBase64String(cipherText);
      using (Aes aes = Aes.Create())
      using (SHA256 sha = SHA256.Create())
      {
        aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("EncryptionKey")));
        aes.IV = data.Take(16).ToArray();
        using (ICryptoTransform decryptor = aes.CreateDecryptor())
        {
          byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
          return Encoding.UTF8.GetString(plain);
        }
      }
    }
    #endregion
  }
}
