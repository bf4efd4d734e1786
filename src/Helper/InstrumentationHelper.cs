namespace Telbeno.Zalsatia.Helper
{
  using System;
  using System.Globalization;
  using System.Linq;
  using System.Net;
  using System.Net.NetworkInformation;
  using System.Reflection;
  using System.Windows.Forms;
  using Telbeno.Zalsatia.Common;

  /// <summary>Builds instrumentation records.</summary>
  public static class InstrumentationHelper
  {
    #region Public Methods
    /// <summary>
    /// A record of the feature used, filled from the arguments, the signed-in user and this machine.
    /// The resource is the user storage service when isUserStorageCall is set, else the data service.
    /// </summary>
    public static InstrumentationData PrepareInstrumentationData(string functionality, string category, string appType, string details, bool isUserStorageCall = false)
    {
      string hostName = Dns.GetHostName();
      IPAddress address = NetworkInterface.GetAllNetworkInterfaces().SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
        .Select(unicast => unicast.Address).FirstOrDefault(ip => !IPAddress.IsLoopback(ip));
      Screen screen = Screen.PrimaryScreen;
      return new InstrumentationData
      {
        Functionality = functionality,
        Category = category,
        AppType = appType,
        Details = details,
        UserId = Preferences.Current.CurrentTelbenoUserId,
        Timestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        LmoVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
        LNGUID = Guid.NewGuid().ToString(),
        HostName = hostName,
        Resource = isUserStorageCall ? "UserStorage" : "DataService",
        Ip = address == null ? string.Empty : address.ToString(),
        OS = Environment.OSVersion.ToString(),
        Timezone = TimeZoneInfo.Local.Id,
        ScreenResolution = screen == null ? string.Empty : screen.Bounds.Width + "x" + screen.Bounds.Height
      };
    }
    #endregion
  }
}
