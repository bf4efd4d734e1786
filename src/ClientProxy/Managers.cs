namespace Telbeno.Zalsatia.ClientProxy
{
  using System;
  using System.ComponentModel;
  using System.IO;
  using System.Net;
  using System.Runtime.Serialization;
  using LN.LMO.LNI.Shared.Contracts.Data;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.ExceptionHandler;
  using Telbeno.Zalsatia.Services;

  /// <summary>Posts a request, serialized as XML, to the data service and returns the reply body.</summary>
  internal static class DataServicePoster
  {
    #region Internal Methods
    /// <summary>Posts to a path under the DataServiceUrl setting.</summary>
    internal static string Post(string path, object request)
    {
      return Post(new Uri(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("DataServiceUrl") + path), request, null);
    }

    /// <summary>
    /// Posts to the URI, with the ETag as If-None-Match when there is one. A server error (HTTP 5xx)
    /// becomes a ServerException; any other WebException goes on to the caller.
    /// </summary>
    internal static string Post(Uri uri, object request, string eTag)
    {
      HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
      webRequest.Method = "POST";
      webRequest.ContentType = "text/xml; charset=utf-8";
      if (!string.IsNullOrEmpty(eTag))
      {
        webRequest.Headers[HttpRequestHeader.IfNoneMatch] = eTag;
      }

      try
      {
        using (Stream requestStream = webRequest.GetRequestStream())
        {
          new DataContractSerializer(request.GetType()).WriteObject(requestStream, request);
        }
        using (WebResponse response = webRequest.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
          return reader.ReadToEnd();
        }
      }
      catch (WebException ex)
      {
        HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
        if (errorResponse != null && (int)errorResponse.StatusCode >= 500)
        {
          errorResponse.Close();
          throw new ServerException("The data service failed to answer " + uri, ex);
        }
        throw;
      }
    }
    #endregion
  }

  /// <summary>Gets suggestions from the data service.</summary>
  public class SuggestMgr
  {
    public string GetSuggestData(SuggestRequest request)
    {
      return DataServicePoster.Post("suggest", request);
    }
  }

  /// <summary>Gets search results from the data service.</summary>
  public class SearchMgr
  {
    public string GetSearchData(SearchRequest request)
    {
      return DataServicePoster.Post("search", request);
    }
  }

  /// <summary>Gets cases, forms and precedents from the data service.</summary>
  public class PrecedentsMgr
  {
    public string GetPrecedentData(CasesAndFormsRequest request)
    {
      return DataServicePoster.Post("precedents", request);
    }
  }

  /// <summary>Gets the citations, entities and their data from the data service.</summary>
  public class AnalyzeMgr
  {
    #region Public Methods
    /// <summary>The citations and entities of a text, for the reload of the background pane.</summary>
    public string GetReloadBackgroundData(BackgroundRequest request)
    {
      return DataServicePoster.Post("reloadbackground", request);
    }

    /// <summary>The data of one entity or case.</summary>
    public string GetBackgroundData(EntityRequest request)
    {
      return DataServicePoster.Post("background", request);
    }

    /// <summary>The citations and entities of a document's text; the worker, if it reports progress, is told when the answer is in.</summary>
    public string GetEntitiesCitations(BackgroundRequest request, object dispatcher, BackgroundWorker worker)
    {
      string result = DataServicePoster.Post("entitiescitations", request);
      if (worker != null && worker.WorkerReportsProgress)
      {
        worker.ReportProgress(100);
      }
      return result;
    }

    /// <summary>The current signals of the citations in the "|" list of the request's text.</summary>
    public string GetUpdatedCitations(BackgroundRequest request)
    {
      return DataServicePoster.Post("updatedcitations", request);
    }
    #endregion
  }

  /// <summary>Gets the configuration and version data from VCM.</summary>
  public class VCMMgr
  {
    /// <summary>Posts to the VCM URI with the ETag as If-None-Match; a 304 arrives as a WebException.</summary>
    public string RetrieveConfig(VCMData request)
    {
      return DataServicePoster.Post(ServiceClient.Current.VcmUri, request, request.ETagId);
    }
  }
}
