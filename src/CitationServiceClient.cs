/*
 * Sends search terms to a configured citation endpoint and returns the service's reply as a
 * dictionary. Each key and value is encrypted first, then the dictionary is serialized to JSON and
 * POSTed with the cookies CookieHelper holds for the host. The JSON response is read back into a
 * dictionary of the same type, and response cookies are stored back through CookieHelper. One
 * shared instance is built at type initialization, and its constructor composes the endpoint from
 * three configuration values. Failures are logged and return null.
 */
namespace Telbeno.Zalsatia.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography.X509Certificates;
    using Telbeno.Zalsatia.Common;
    using Telbeno.Zalsatia.Helper;
    using Telbeno.Zalsatia.Logger;

    public class CitationServiceClient
    {
        /// <summary>
        /// Stays null when any of the three configuration values is blank or the combined string
        /// does not parse as a URI.
        /// </summary>
        private readonly Uri m_citationDataUri = null;
        public static CitationServiceClient Instance
        {
            get
            {
                if (_current == null)
                {
                    _current = new CitationServiceClient();
                }
                return _current;
            }
        }
        private CitationServiceClient()
        {
            string serviceUrl = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("LMOLAServiceUrl");
            if (!string.IsNullOrWhiteSpace(serviceUrl))
            {
                try
                {
                    string apiUri = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("CitationServiceUri");
                    string citationDataUri = TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("CitationDataUri");
                    if (!string.IsNullOrWhiteSpace(apiUri) && !string.IsNullOrWhiteSpace(citationDataUri))
                    {
                        m_citationDataUri = new Uri(serviceUrl + apiUri + citationDataUri);
                    }
                }
                catch (ArgumentNullException ex)
                {
                    AddInTrace.WriteException(ex);
                }
                catch (UriFormatException ex)
                {
                    AddInTrace.WriteException(ex);
                }
            }

        }

        /// <summary>
        /// Returns a new dictionary with every key and value encrypted, or null on any failure; for
        /// example, if two keys encrypt to the same text, Add throws.
        /// </summary>
        private static Dictionary<string, string> Encrypt(Dictionary<string, string> message)
        {
            try
            {
                var searchTerms = new Dictionary<string, string>();
                foreach (string key in message.Keys)
                {
                    searchTerms.Add(CommonFunctions.Encrypt(key), CommonFunctions.Encrypt(message[key]));
                }
                return searchTerms;
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
                return null;
            }
        }
        /// <summary>
        /// Returns null for null or empty input, and on any failure of the call.
        /// </summary>
        public Dictionary<string, string> GetCitations(Dictionary<string, string> searchTerms)
        {
            if (searchTerms == null || searchTerms.Keys.Count == 0)
            {
                return null;
            }
            // If encryption failed, this is null, and searchTerms.GetType() below throws; the
            // catch then returns null.
            searchTerms = Encrypt(searchTerms);
            try
            {
                Uri cookieUri = null;
                // With an unconfigured endpoint this receives null, which throws and is logged, so
                // the method returns null.
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(m_citationDataUri);

                webRequest.Method = "POST";

                webRequest.ContentType = "application/json";
                webRequest.Accept = "application/json, text/javascript, */*";
                webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                // This callback is process-wide, so it applies to every ServicePointManager
                // connection in the application domain, not just this request.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CustomCertificateValidation);

                // The serializer is built for Dictionary<string, string> and is reused below to
                // read the reply, so the response must have the same JSON shape.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(searchTerms.GetType());
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, searchTerms);
                    var data = ms.ToArray();
                    cookieUri = new Uri(webRequest.Address.GetLeftPart(UriPartial.Authority));
                    CookieContainer cookieContainer = CookieHelper.GetUriCookieContainer(cookieUri);
                    webRequest.CookieContainer = cookieContainer;
                    using (Stream outStream = webRequest.GetRequestStream())
                    {
                        outStream.Write(data, 0, data.Length);
                    }
                }
                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (Stream resStream = webResponse.GetResponseStream())
                    {
                        if (cookieUri != null)
                        {
                            CookieHelper.SetCookies(cookieUri, webResponse.Cookies);
                        }
                        // The "as" cast gives null rather than throwing if the payload is not this
                        // dictionary type, so the caller gets null.
                        searchTerms = serializer.ReadObject(resStream) as Dictionary<string, string>;
                    }
                }
                webRequest = null;
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
                searchTerms = null;
            }
            return searchTerms;
        }

        private static bool CustomCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            try
            {
                // Accepts a server certificate only when the platform reported no policy errors.
                return error == SslPolicyErrors.None;
            }
            catch (Exception ex)
            {
                AddInTrace.WriteException(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs during type initialization, so the Instance getter normally finds the instance
        /// already created.
        /// </summary>
        private static CitationServiceClient _current = new CitationServiceClient();
    }
}
