namespace Telbeno.Zalsatia.Helper
{
  using System;
  using System.ServiceModel;
  using Telbeno.Zalsatia.Logger;

  /// <summary>Runs calls on a WCF proxy and closes it afterwards.</summary>
  public static class ServiceHelper<T> where T : ICommunicationObject
  {
    #region Public Methods
    /// <summary>
    /// Runs the calls, then closes the proxy. The proxy is aborted instead when closing fails, which
    /// the caller does not see, or when the calls throw, whose exception goes on to the caller.
    /// </summary>
    public static void Use(Action<T> codeBlock, T proxy)
    {
      try
      {
        codeBlock(proxy);
      }
      catch
      {
        proxy.Abort();
        throw;
      }

      try
      {
        proxy.Close();
      }
      catch (Exception ex)
      {
        AddInTrace.WriteException(ex);
        proxy.Abort();
      }
    }
    #endregion
  }
}
