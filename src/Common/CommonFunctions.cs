namespace Telbeno.Zalsatia.Common
{
  using System;
  using System.Globalization;
  using System.IO;
  using System.Security.Cryptography;
  using System.Text;

  /// <summary>Text functions shared by the services.</summary>
  public static class CommonFunctions
  {
    #region Public Methods
    /// <summary>
    /// Encrypts text with AES-256 (CBC) under the SHA-256 of the EncryptionKey setting; the result
    /// is the random IV followed by the cipher text, as Base64.
    /// </summary>
    public static string Encrypt(string plainText)
    {
      using (Aes aes = Aes.Create())
      using (SHA256 sha = SHA256.Create())
      {
        aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(TelbenoConfiguration.TelbenoConfigurationInstance.GetSingleValue("EncryptionKey")));
        aes.GenerateIV();
        using (MemoryStream output = new MemoryStream())
        {
          output.Write(aes.IV, 0, aes.IV.Length);
          using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
          {
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            crypto.Write(data, 0, data.Length);
          }
          return Convert.ToBase64String(output.ToArray());
        }
      }
    }

    /// <summary>Removes the accents from text, e.g. "Café" becomes "Cafe".</summary>
    public static string RemoveDiacritics(string text)
    {
      StringBuilder builder = new StringBuilder();
      foreach (char c in text.Normalize(NormalizationForm.FormD))
      {
        if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
        {
          builder.Append(c);
        }
      }
      return builder.ToString().Normalize(NormalizationForm.FormC);
    }
    #endregion
  }
}
