namespace Telbeno.Zalsatia.Common
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Xml.Linq;

  /// <summary>
  /// The library's settings, read once from TelbenoSettings.xml beside the library: plain settings
  /// under Settings, brand texts under Brand, each an add element with a key and a value.
  /// </summary>
  public class TelbenoConfiguration
  {
    #region Private Members
    private static readonly TelbenoConfiguration m_instance = new TelbenoConfiguration();

    private readonly XDocument m_settings;
    private readonly string m_folderPath;
    #endregion

    #region Constructor
    private TelbenoConfiguration()
    {
      m_folderPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + Path.DirectorySeparatorChar;
      m_settings = XDocument.Load(m_folderPath + "TelbenoSettings.xml");
    }
    #endregion

    #region Public Properties
    public static TelbenoConfiguration TelbenoConfigurationInstance
    {
      get
      {
        return m_instance;
      }
    }

    /// <summary>The root URL of the research servers.</summary>
    public string BaseUrl
    {
      get
      {
        return GetSingleValue("BaseUrl");
      }
    }

    /// <summary>The library's folder, ending with a separator.</summary>
    public string TelbenoFolderPath
    {
      get
      {
        return m_folderPath;
      }
    }

    /// <summary>The user's data folder, ending with a separator; a relative setting is taken from the library's folder.</summary>
    public string TelbenoUserFolderPath
    {
      get
      {
        return Path.Combine(m_folderPath, GetSingleValue("UserFolderPath")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      }
    }
    #endregion

    #region Public Methods
    /// <summary>Reads a setting; an absent key reads as empty.</summary>
    public string GetSingleValue(string key)
    {
      return ReadValue("Settings", key);
    }

    /// <summary>Reads a brand text; an absent key reads as empty.</summary>
    public string GetSingleBrandValue(string key)
    {
      return ReadValue("Brand", key);
    }
    #endregion

    #region Private Methods
    private string ReadValue(string section, string key)
    {
      XElement setting = m_settings.Root.Elements(section).Elements("add").FirstOrDefault(element => (string)element.Attribute("key") == key);
      return setting == null ? string.Empty : (string)setting.Attribute("value") ?? string.Empty;
    }
    #endregion
  }
}
