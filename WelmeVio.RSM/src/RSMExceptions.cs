/*
 * Carries an RSM error number along with its message. Each subclass wraps an existing
 * RSMException, keeps its message and code, and holds it as the inner exception, so callers can
 * catch a narrower type without losing the original error.
 */
using System;

namespace WelmeVio.RSM.Exceptions
{
  /// <summary>An RSM call failed with ErrorCode.</summary>
  [Serializable]
  public class RSMException : Exception
  {
    private int errorCode;

    public RSMException(int errorCode, string message) : base(message)
    {
      this.errorCode = errorCode;
    }

    /// <summary>
    /// Copies the code from inner, so ErrorCode reads the same on the wrapper as on the exception
    /// it wraps.
    /// </summary>
    protected RSMException(RSMException inner) : base(inner.Message, inner)
    {
      this.errorCode = inner.ErrorCode;
    }

    public int ErrorCode
    {
      get { return errorCode; }
    }
  }

  [Serializable]
  public class RSMNoSuchTapeDriveException : RSMException
  {
    public RSMNoSuchTapeDriveException(RSMException inner) : base(inner)
    {
    }
  }

  [Serializable]
  public class RSMNoTapeInDriveException : RSMException
  {
    public RSMNoTapeInDriveException(RSMException inner) : base(inner)
    {
    }
  }

  [Serializable]
  public class RSMNoSuchLibraryException : RSMException
  {
    public RSMNoSuchLibraryException(RSMException inner) : base(inner)
    {
    }
  }
}
