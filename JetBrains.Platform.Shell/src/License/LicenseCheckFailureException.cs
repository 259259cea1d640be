using System;

namespace JetBrains.Application.License
{
  /// <summary>
  /// Exception that can be thrown when license is invalid. It is catched in command-line
  /// applications for perfroming a special processing instead of a plan attempt to evaluate
  /// command-line arguments
  /// </summary>
  public class LicenseCheckFailureException : ApplicationException
  {
    /// <summary>
    /// Only a message is carried; nothing else about the failed check is attached.
    /// </summary>
    public LicenseCheckFailureException(string message)
      : base(message)
    {
    }
  }
}
