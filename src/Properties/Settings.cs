namespace Telbeno.Zalsatia.Services.Properties
{
  using System.Configuration;

  /// <summary>The library's application settings.</summary>
  internal sealed class Settings : ApplicationSettingsBase
  {
    #region Public Properties
    private static readonly Settings m_default = (Settings)Synchronized(new Settings());

    public static Settings Default
    {
      get
      {
        return m_default;
      }
    }

    /// <summary>The version of the research service the library is built for.</summary>
    [ApplicationScopedSetting]
    [DefaultSettingValue("4.2.0.0")]
    public string LNIVersion
    {
      get
      {
        return (string)this["LNIVersion"];
      }
    }
    #endregion
  }
}
