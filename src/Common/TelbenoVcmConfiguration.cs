namespace Telbeno.Zalsatia.Common
{
  using System;
  using System.IO;
  using System.Xml;
  using System.Xml.Linq;
  using Telbeno.Zalsatia.Logger;
  using Telbeno.Zalsatia.Services;

  /// <summary>
  /// The version data of the last VCM answer: its versionupdate and versionupdatedata elements, and
  /// the mandatory status and dialog frequency they carry.
  /// </summary>
  public class TelbenoVcmConfiguration
  {
    #region Private Members
    private static readonly TelbenoVcmConfiguration m_current = new TelbenoVcmConfiguration();
    #endregion

    #region Public Properties
    public static TelbenoVcmConfiguration Current
    {
      get
      {
        return m_current;
      }
    }

    /// <summary>True once version data has been loaded.</summary>
    public bool ConfigLoaded { get; private set; }

    public XElement VersionUpdate { get; private set; }

    public XElement VersionUpdateData { get; private set; }

    /// <summary>True when the versionupdate status is Mandatory.</summary>
    public bool MandatoryDownload
    {
      get
      {
        return VersionManager.GetVersionStatus(VersionUpdate) == VersionStatus.Mandatory;
      }
    }

    /// <summary>How often, in seconds, the mandatory dialog is shown again.</summary>
    public int DisplayDialogFrequency { get; private set; }
    #endregion

    #region Events
    /// <summary>Raised on each load whose versionupdate carries a dialog frequency, changed or not.</summary>
    public event Action<object> VersionDialogFrequencyChanged;
    #endregion

    #region Public Methods
    /// <summary>Loads a VCM answer whose root is versionconfig; empty input, or input that is not XML, is ignored.</summary>
    public void LoadConfig(string vcmResponseXml)
    {
      if (string.IsNullOrWhiteSpace(vcmResponseXml))
      {
        return;
      }

      XElement root;
      try
      {
        root = XElement.Parse(vcmResponseXml);
      }
      catch (XmlException ex)
      {
        // Not version data (a sign-in page, or a literal "Not Modified"): what is held stays.
        AddInTrace.WriteException(ex);
        return;
      }
      VersionUpdate = root.Element("versionupdate");
      VersionUpdateData = root.Element("versionupdatedata");
      ConfigLoaded = true;

      XElement frequency = VersionUpdate == null ? null : VersionUpdate.Element("dialogfrequency");
      DisplayDialogFrequency = (int?)frequency ?? 0;
      if (frequency != null && VersionDialogFrequencyChanged != null)
      {
        VersionDialogFrequencyChanged(this);
      }
    }

    /// <summary>Loads the VersionData.xml saved in the user folder, if there is one.</summary>
    public void LoadConfigFromDisk()
    {
      string filePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionData.xml";
      if (File.Exists(filePath))
      {
        LoadConfig(File.ReadAllText(filePath));
      }
    }
    #endregion
  }

  /// <summary>What a version update asks of the user; a larger value is stricter.</summary>
  public enum VersionStatus
  {
    Proceed = 1,
    Mandatory = 2
  }
}
