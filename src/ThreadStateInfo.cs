namespace Telbeno.Zalsatia.Services
{
  using System.Threading;
  using Telbeno.Zalsatia.Logger;

  /// <summary>Holds the various URL State presented in the tree in the order of Result</summary>
  internal class ThreadStateInfo
  {
    #region Public Properties
    /// <summary>
    /// Per-request state holder: the URL, its citation, and the event signalled when work for it
    /// completes.
    /// </summary>
    public string strUrl;
    public string citation;
    public ManualResetEvent evtReset;
    #endregion

    #region Constructor
    public ThreadStateInfo()
    {
    }
    #endregion

  } //Class
}
