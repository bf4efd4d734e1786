 namespace Telbeno.Zalsatia.Services
{
  using System;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Windows.Threading;
  using System.Xml;
  using System.Xml.Linq;
  using System.Xml.XPath;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.Dialogs;
  using Telbeno.Zalsatia.ExceptionHandler;
  using Telbeno.Zalsatia.Logger;

  /// <summary>
  /// Lazily created singleton that shows the mandatory-update dialog once when asked, and again on
  /// every timer tick.
  /// </summary>
  public class VersionManager
  {
    #region Private Members

    /// <summary>
    /// The user folder path must end with a separator, since the file name is appended directly.
    /// </summary>
    private readonly string m_VersionDataXmlPath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionData.xml";

    private bool m_VersionDialogDisplayed;

    private DispatcherTimer m_dialogFrequencyTimer;
    #endregion

    #region Public Properties
    public static VersionManager Current
    {
      get
      {
        // Not thread-safe; intended for use from the UI thread, where the DispatcherTimer also
        // runs.
        return _current ?? (_current = new VersionManager());
      }
    }

    public VersionStatus CurrentStatus
    {
      get
      {
        return m_currentStatus;
      }
    }
    #endregion
    private static VersionManager _current;

    #region Constructors
    private VersionManager()
    {
      try
      {
        //Event subscription to handle execution frequency changes
        TelbenoVcmConfiguration.Current.VersionDialogFrequencyChanged += CurrentVersionDialogFrequencyChanged;
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
      }
    }
    #endregion

    #region Private/Public/Internal Methods
    /// <summary>
    /// Displays the mandatory version dialog using the stored version data xml
    /// </summary>
    public void DisplayVersionDialog()
    {
      try
      {
        XDocument versionDocument = null;
        XElement versionUpdateData = null;
        if (TelbenoVcmConfiguration.Current.MandatoryDownload)
        {
          // If the file is missing, versionDocument stays null. ReplacePlaceholders then throws on
          // it, logs, and returns null, so no dialog is shown.
          if (File.Exists(m_VersionDataXmlPath))
          {
            versionDocument = XDocument.Load(m_VersionDataXmlPath);
            XElement versionUpdate = versionDocument.XPathSelectElement("versionconfig/versionupdate");
            versionUpdateData = versionDocument.XPathSelectElement("versionconfig/versionupdatedata");
            if (versionUpdate == null || versionUpdateData == null)
            {
              return;
            }
          }
          // Must be set before ReplacePlaceholders, which selects elements by this status value.
          m_currentStatus = VersionStatus.Mandatory;
          DisplayVersionDialog(ReplacePlaceholders(versionDocument), true);
        }
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
      }
    }

    /// <summary>
    /// Creates, adjusts and starts the timer that displays the dialog at the configured frequency
    /// </summary>
    private void ResetDisplayDialogTimer()
    {
      try
      {
        if (m_dialogFrequencyTimer == null)
        {
          m_dialogFrequencyTimer = new DispatcherTimer();
          m_dialogFrequencyTimer.Tick += DialogFrequencyTimerTick;
          // DisplayDialogFrequency is in seconds. A value of 0 gives a zero interval, which makes
          // the timer fire as often as the dispatcher allows.
          m_dialogFrequencyTimer.Interval = TimeSpan.FromSeconds(TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
          AddInTrace.WriteInfo("ResetDialogFrequencyTimer: Initializing dialog display timer. Frequency - " + TelbenoVcmConfiguration.Current.DisplayDialogFrequency.ToString());
        }
        if (m_dialogFrequencyTimer.IsEnabled)
        {
          // Changing the interval requires a stop, and the block below then restarts the timer, so
          // the next tick is a full new interval away.
          if (m_dialogFrequencyTimer.Interval.TotalSeconds != TelbenoVcmConfiguration.Current.DisplayDialogFrequency)
          {
            m_dialogFrequencyTimer.Stop();
            m_dialogFrequencyTimer.Interval = TimeSpan.FromSeconds(TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
            AddInTrace.WriteInfo("ResetDialogFrequencyTimer: Resetting dialog display timer. New Frequency - " + TelbenoVcmConfiguration.Current.DisplayDialogFrequency.ToString());
          }
        }
        if (!m_dialogFrequencyTimer.IsEnabled)
        {
          m_dialogFrequencyTimer.Start();
          AddInTrace.WriteInfo("ResetDialogFrequencyTimer: Started dialog display timer");
        }
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
      }
    }

    /// <summary>
    /// Event Handler invoked when the dialog display frequency changes; resets the display timer
    /// </summary>
    /// <param name="obj"></param>
    private void CurrentVersionDialogFrequencyChanged(object obj)
    {
      try
      {
        ResetDisplayDialogTimer();
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
      }
    }

    /// <summary>
    /// Event Handler on each mandatory dialog display is invoked to display the dialog UI
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DialogFrequencyTimerTick(object sender, EventArgs e)
    {
      try
      {
        XDocument versionDocument = null;
       
          //If Mandatory, Display Version Dialog
        if (TelbenoVcmConfiguration.Current.MandatoryDownload)
          {
            // Unlike the public method, this load has no existence check, so a missing file throws
            // and is logged on every tick.
            versionDocument = XDocument.Load(m_VersionDataXmlPath);
            // If current status isn't VersionStatus.Mandatory, force it to mandatory
            if (!m_currentStatus.Equals(VersionStatus.Mandatory))
            {
              m_currentStatus = VersionStatus.Mandatory;
            }
            if (versionDocument != null)
            {
              DisplayVersionDialog(ReplacePlaceholders(versionDocument), true);
            }
          }
        
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
      }
    }

    /// <summary>
    /// Helper method to replace placeholders in the version data xml with the data
    /// they represent
    /// </summary>
    /// <param name="versionDocument">The version data xml document</param>
    private string ReplacePlaceholders(XDocument versionDocument)
    {
      try
      {
        // The status is formatted as its integer value; for example, a status of 2 selects
        // versionupdate[@status='2'].
        var versionUpdate = versionDocument.XPathSelectElement(string.Format(CultureInfo.CurrentCulture,"versionconfig/versionupdate[@status='{0}']", (int)m_currentStatus));
        var versionError = versionDocument.XPathSelectElement(string.Format(CultureInfo.CurrentCulture,
                                                 "versionconfig/versionupdatedata/versionerror[@status='{0}']",
                                                 (int)m_currentStatus));

        if (versionUpdate == null || versionError == null)
        {
          return versionDocument.ToString();
        }
        var expiryDateNode = versionUpdate.Element("expirydate");
        var dialogMessageNode = versionError.Element("versionmessage");

        // If either node is absent, the document is returned unchanged, placeholders included.
        if (expiryDateNode == null || dialogMessageNode == null) // nothing to replace
        {
          return versionDocument.ToString();
        }

        var expiryDateValue = expiryDateNode.Value;
                              
        // The matching text nodes are collected lazily while they are edited. Changing a text
        // node's Value does not change the tree structure, so the enumeration stays valid.
        foreach (
          var versionMessageTextNode in
            from node in dialogMessageNode.DescendantNodes()
            where node.NodeType == XmlNodeType.Text && ((XText)node).Value.Contains("%EXPIRY_DATE%")
            select (XText)node)
        {
          versionMessageTextNode.Value = versionMessageTextNode.Value.Replace("%EXPIRY_DATE%",
                                                                              expiryDateValue);
        }

        return versionDocument.ToString();
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
        return null;
      }
    }

    /// <summary>
    /// Invokes the dialog UI the xml being the source for populating the display data for the UI elements
    /// </summary>
    /// <param name="versionDataXml">The text of the version data xml document suitably modified to replace the placeholders</param>
    /// <param name="isMandatory">Indicates whether mandatory or needs to be resumed</param>
    private void DisplayVersionDialog(string versionDataXml, bool isMandatory)
    {
      // Statuses whose value is at or below Proceed never show a dialog, so the enum order
      // matters.
      if (string.IsNullOrEmpty(versionDataXml) || m_currentStatus <= VersionStatus.Proceed)
      {
        return;
      }

      // This flag stops re-entry when a timer tick arrives while the modal dialog is already open,
      // because ShowDialog pumps dispatcher messages.
      if (!m_VersionDialogDisplayed)
      {
        try
        {
          if (isMandatory)
          {
            var versionDialog = new VersionDialog(versionDataXml, ((int)VersionStatus.Mandatory).ToString(CultureInfo.CurrentCulture));
            m_VersionDialogDisplayed = true;
            versionDialog.ShowDialog();
          }
        }
        catch (TelbenoBusinessException ex)
        {
          AddInTrace.WriteException(ex);
        }
        finally
        {
          m_VersionDialogDisplayed = false; //switch off
        }

      }
    }
 
    /// <summary>
    /// Helper method to extract the version status from the element
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    public static VersionStatus GetVersionStatus(XElement versionUpdate)
    {
      VersionStatus retValue = VersionStatus.Proceed;
      try
      {
        XAttribute statusAttribute = null;

        // A null element or a missing or unparsable status attribute yields Proceed. Enum.TryParse
        // also accepts numeric text outside the defined values.
        if (versionUpdate == null)
        {
          return retValue;
        }

        statusAttribute = versionUpdate.Attribute("status");
        if (statusAttribute != null && !Enum.TryParse(statusAttribute.Value, out retValue))
        {
          retValue = VersionStatus.Proceed; //Default behavior. Do not proceed with any update
        }

        return retValue;
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
        return retValue;
      }
    }  
    #endregion
    private VersionStatus m_currentStatus;
  }
}
