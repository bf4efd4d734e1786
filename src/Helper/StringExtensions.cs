namespace Telbeno.Zalsatia.Helper
{
  using System;

  /// <summary>String checks used before requests are made.</summary>
  public static class StringExtensions
  {
    /// <summary>True when the text is a well-formed absolute URI.</summary>
    public static bool IsUri(this string text)
    {
      return Uri.IsWellFormedUriString(text, UriKind.Absolute);
    }
  }
}
