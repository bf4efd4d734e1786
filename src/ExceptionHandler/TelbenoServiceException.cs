namespace Telbeno.Zalsatia.ExceptionHandler
{
  using System;

  /// <summary>A service call or its data failed.</summary>
  [Serializable]
  public class TelbenoServiceException : Exception
  {
    #region Constructors
    public TelbenoServiceException(string message)
      : base(message)
    {
    }

    public TelbenoServiceException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public TelbenoServiceException(Exception innerException)
      : base(innerException == null ? null : innerException.Message, innerException)
    {
    }
    #endregion
  }

  /// <summary>Data cannot be shown or used as the business rules require.</summary>
  [Serializable]
  public class TelbenoBusinessException : Exception
  {
    #region Constructors
    public TelbenoBusinessException(string message)
      : base(message)
    {
    }
    #endregion
  }

  /// <summary>The data service answered with a server error (HTTP 5xx).</summary>
  [Serializable]
  public class ServerException : Exception
  {
    #region Constructors
    public ServerException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
    #endregion
  }
}
