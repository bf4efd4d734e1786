namespace Telbeno.Zalsatia.Services
{
  using System;
  using System.Net;
  using System.Windows.Forms;
  using Telbeno.Zalsatia.Helper;
  using Telbeno.Zalsatia.Logger;

  /// <summary>
  /// Loads the sign-in page when shown, keeps the session cookies the page sets in CookieHelper,
  /// and closes.
  /// </summary>
  public class SessionSignInForm : Form
  {
    #region Public Properties
    /// <summary>The sign-in page.</summary>
    public Uri NavigateUri { get; set; }
    #endregion

    #region Protected Methods
    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      try
      {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(NavigateUri);
        request.CookieContainer = CookieHelper.GetUriCookieContainer(NavigateUri);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
          CookieHelper.SetCookies(NavigateUri, response.Cookies);
        }
      }
      catch (WebException ex)
      {
        AddInTrace.WriteException(ex);
      }
      Close();
    }
    #endregion
  }
}
