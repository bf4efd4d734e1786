namespace Telbeno.Zalsatia.Versioning
{
  /// <summary>Who asks the VCM service for the configuration and version data.</summary>
  public enum VCMCaller
  {
    /// <summary>A request made while the add-in runs.</summary>
    VsftVcmCaller,

    /// <summary>The request made at start-up, which always wants the full configuration.</summary>
    StartupVcmCaller
  }
}
