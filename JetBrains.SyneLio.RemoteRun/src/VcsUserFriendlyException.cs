using System;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A version control failure whose message is meant for the user as it is.
  /// </summary>
  public class VcsUserFriendlyException : VcsException
  {
    public VcsUserFriendlyException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
