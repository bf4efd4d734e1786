namespace Telbeno.Zalsatia.Helper
{
  using System.Text;
  using System.Web;

  /// <summary>Escapes text for a URL query value and back.</summary>
  public static class PinNotesHelper
  {
    #region Public Methods
    /// <summary>Escapes text for a URL query value; a null encoding means UTF-8.</summary>
    public static string Escape(string text, Encoding encoding)
    {
      return HttpUtility.UrlEncode(text, encoding ?? Encoding.UTF8);
    }

    /// <summary>Gives back the text that Escape was given; a null encoding means UTF-8.</summary>
    public static string UnEscape(string text, Encoding encoding)
    {
      return HttpUtility.UrlDecode(text, encoding ?? Encoding.UTF8);
    }
    #endregion
  }
}
