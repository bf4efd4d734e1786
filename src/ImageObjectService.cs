namespace Telbeno.Zalsatia.Services
{
  using System;
  using System.Collections.Generic;
  using Telbeno.Zalsatia.Helper;
  using Telbeno.Zalsatia.Logger;

  /// <summary>A WebClient that sends the cookies CookieHelper holds for the request's URI.</summary>
  public class CookieAwareWebClient : System.Net.WebClient
  {
    protected override System.Net.WebRequest GetWebRequest(Uri address)
    {
      System.Net.WebRequest request = base.GetWebRequest(address);
      System.Net.HttpWebRequest httpRequest = request as System.Net.HttpWebRequest;
      if (httpRequest != null)
      {
        httpRequest.CookieContainer = CookieHelper.GetUriCookieContainer(address);
      }
      return request;
    }
  }

  /// <summary>
  /// Immutable pair of an image identifier and its base64 data.
  /// </summary>
  public class ImageObject
  {
    private string _id;
    private string _base64Encoding;

    /// <summary>
    /// Plain field assignments cannot throw, so the catch is never reached.
    /// </summary>
    public ImageObject(string objId, string imgData)
    {
      try
      {
        this._id = objId;
        this._base64Encoding = imgData;
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
      }
    }

    public string ImageId
    {
      get
      {
        return this._id;
      }
    }

    public string ImageEncoding
    {
      get
      {
        return this._base64Encoding;
      }
    }
  }

  /// <summary>Maintains a cache of all the images used in the HTML page by each tab</summary>
  public class ImageCache
  {
    /// <summary>
    /// Keyed by image identifier; not synchronized, so access must stay on one thread.
    /// </summary>
    private Dictionary<string, ImageObject> _imageCache;

    private ImageCache() 
    {
      _imageCache = new Dictionary<string,ImageObject>();
    }

    public static ImageCache ImageCacheManager
    {
      get { return Nested.Instance; }
    }

    /// <summary>Gets the encoding of a cached image</summary>
    /// <param name="imgId">Image identifier</param>
    /// <returns>The base64 encoding of the image, or null if it is not cached</returns>
    public string GetImageEncoding(string imgId) 
    {
      // A null imgId makes ContainsKey throw ArgumentNullException.
      if (_imageCache.ContainsKey(imgId)) 
      {
        return _imageCache[imgId].ImageEncoding;
      }

      return null;
    }

    /// <summary>
    /// The first object added under an identifier wins; later ones with the same id are ignored
    /// rather than replacing it. A null img or ImageId throws.
    /// </summary>
    public void AddImageObject(ImageObject img)
    {
      if (!(_imageCache.ContainsKey(img.ImageId)))
      {
        _imageCache.Add(img.ImageId, img);
      }
    }

    /// <summary>Clears the image Cache</summary>
    public void Clear()
    {
      _imageCache.Clear();
    }

    /// <summary>Provides lazy initialization of the singleton class.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1052:StaticHolderTypesShouldBeSealed")]
    class Nested
    {
      /// <summary>C# will only initialize the objects within this class when Instance is explicitly called</summary>
      /// <remarks>Will only instantiate once, and provide the same instance every time </remarks>
      internal static readonly ImageCache Instance;

      private Nested()
      {
      }

      /// <summary>Explicit static constructor to tell C# not to mark type as beforefieldinit</summary>
      static Nested()
      {
        Instance = new ImageCache();  //This provides the type specific initialization
      }
    }
  }
}
