/*
 * Writes each instrumentation record as one informational trace line, through a shared instance
 * created once when the class is first used.
 */
namespace Telbeno.Zalsatia.Diagnostics
{
  using System.Globalization;
  using Telbeno.Zalsatia.Common;
  using Telbeno.Zalsatia.Logger;

  /// <summary>Logs instrumentation records.</summary>
  public class Instrumentation
  {
    #region Private Members
    private static readonly Instrumentation m_current = new Instrumentation();
    #endregion

    #region Public Properties
    public static Instrumentation Current
    {
      get
      {
        return m_current;
      }
    }
    #endregion

    #region Public Methods
    /// <summary>Writes the record to the trace.</summary>
    public void InstrumentLog(InstrumentationData data)
    {
      // InvariantCulture keeps the timestamp and any numbers in one format whatever the machine's
      // culture, so lines from different machines read alike.
      AddInTrace.WriteInfo(string.Format(CultureInfo.InvariantCulture, "Instrumentation: {0} category={1} app={2} user={3} at={4} resource={5} host={6} details={7}",
        data.Functionality, data.Category, data.AppType, data.UserId, data.Timestamp, data.Resource, data.HostName, data.Details));
    }
    #endregion
  }
}
