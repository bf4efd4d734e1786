namespace Telbeno.Zalsatia.Logger
{
  using System;

  /// <summary>Holds the start and end time of the last service call.</summary>
  public static class PerformanceTimer
  {
    #region Public Properties
    /// <summary>When the last service call started.</summary>
    public static DateTime ServiceStart { get; set; }

    /// <summary>When the last service call ended.</summary>
    public static DateTime ServiceEnd { get; set; }
    #endregion
  }
}
