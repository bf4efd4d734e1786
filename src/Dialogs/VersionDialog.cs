/*
 * Builds a small form showing the version message picked by status from a version configuration
 * XML. It throws TelbenoBusinessException before creating any control when the XML cannot be
 * parsed or has no message for that status.
 */
namespace Telbeno.Zalsatia.Dialogs
{
  using System.Windows.Forms;
  using System.Xml.Linq;
  using System.Xml.XPath;
  using Telbeno.Zalsatia.ExceptionHandler;

  /// <summary>Shows the version message of a status, with an OK button.</summary>
  public class VersionDialog : Form
  {
    #region Constructor
    /// <summary>Takes the versionmessage of versionupdatedata/versionerror[@status]; throws TelbenoBusinessException when there is none.</summary>
    public VersionDialog(string versionDataXml, string status)
    {
      XElement message;
      try
      {
        // For status "2" this selects the versionmessage under the versionerror whose status
        // attribute is '2'; when several match, the first is taken.
        message = XDocument.Parse(versionDataXml).XPathSelectElement("versionconfig/versionupdatedata/versionerror[@status='" + status + "']/versionmessage");
      }
      catch (System.Xml.XmlException ex)
      {
        // Only parse errors are turned into the business exception here; the missing-message case
        // is checked below.
        throw new TelbenoBusinessException("The version data cannot be read: " + ex.Message);
      }
      if (message == null)
      {
        throw new TelbenoBusinessException("The version data has no message for status " + status);
      }

      Text = "Version";
      Width = 420;
      Height = 200;
      Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
      // Program.Main finds this label by the name versionMessage, so renaming it breaks that
      // lookup.
      Controls.Add(new Label { Name = "versionMessage", Text = message.Value, Dock = DockStyle.Fill });
      Controls.Add(okButton);
      // Enter presses OK, and the button's DialogResult closes the form when it is shown with
      // ShowDialog.
      AcceptButton = okButton;
    }
    #endregion
  }
}
