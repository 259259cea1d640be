using System;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A version control operation failed.
  /// </summary>
  public class VcsException : Exception
  {
    public VcsException(string message)
      : base(message)
    {
    }

    public VcsException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
