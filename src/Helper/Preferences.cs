namespace Telbeno.Zalsatia.Helper
{
  using System.Collections.Generic;
  using System.Xml.Linq;
  using Telbeno.Zalsatia.Common;

  /// <summary>The user's preferences, read from Preferences.xml in the user folder.</summary>
  public class Preferences
  {
    #region Private Members
    private static readonly Preferences m_current = new Preferences();

    private XElement m_preferences;
    #endregion

    #region Constructor
    private Preferences()
    {
      ResetPreferences();
    }
    #endregion

    #region Public Properties
    public static Preferences Current
    {
      get
      {
        return m_current;
      }
    }

    /// <summary>The signed-in user's id; "None" means nobody is signed in.</summary>
    public string CurrentTelbenoUserId
    {
      get
      {
        return (string)m_preferences.Element("TelbenoUserId") ?? "None";
      }
    }

    /// <summary>The sources searched for background data, each with a value attribute.</summary>
    public IEnumerable<XElement> BackgroundFeatures
    {
      get
      {
        return m_preferences.Elements("BackgroundFeatures").Elements();
      }
    }

    /// <summary>The sources searched for entity data, each with a value attribute.</summary>
    public IEnumerable<XElement> EntityBackgroundFeatures
    {
      get
      {
        return m_preferences.Elements("EntityBackgroundFeatures").Elements();
      }
    }
    #endregion

    #region Public Methods
    /// <summary>Reads the preferences again from Preferences.xml.</summary>
    public void ResetPreferences()
    {
      m_preferences = XElement.Load(TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "Preferences.xml");
    }
    #endregion
  }
}
