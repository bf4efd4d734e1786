namespace Telbeno.Zalsatia.Logger
{
  using System;
  using System.Diagnostics;

  /// <summary>Writes the add-in's trace lines to System.Diagnostics.Trace.</summary>
  public static class AddInTrace
  {
    #region Public Methods
    /// <summary>Writes a plain trace line.</summary>
    public static void WriteLine(string message)
    {
      Trace.WriteLine(message);
    }

    /// <summary>Writes an informational trace line.</summary>
    public static void WriteInfo(string message)
    {
      Trace.TraceInformation(message);
    }

    /// <summary>Writes an exception, with its inner exceptions and stack, as an error.</summary>
    public static void WriteException(Exception ex)
    {
      Trace.TraceError(ex == null ? "null exception" : ex.ToString());
    }
    #endregion
  }
}
