namespace Telbeno.Zalsatia.Helper
{
  using System;
  using System.Net;

  /// <summary>The process's cookie store, shared by every request the services make.</summary>
  public static class CookieHelper
  {
    #region Private Members
    private static readonly CookieContainer m_cookieContainer = new CookieContainer();
    #endregion

    #region Public Methods
    /// <summary>The cookie store that holds the cookies for the URI; never null.</summary>
    public static CookieContainer GetUriCookieContainer(Uri uri)
    {
      return m_cookieContainer;
    }

    /// <summary>Adds the cookies a response set for the URI to the store.</summary>
    public static void SetCookies(Uri uri, CookieCollection cookies)
    {
      m_cookieContainer.Add(uri, cookies);
    }
    #endregion
  }
}
