using System;

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  public interface ITextMessage
  {
    void Message(DateTime time, string text, Status status);

    /// <summary>
    /// An error with its details, for instance a stack trace.
    /// </summary>
    void ErrorMessage(DateTime time, string text, string details);

    /// <summary>
    /// The text shown as what the build is doing now.
    /// </summary>
    void ProgressMessage(DateTime time, string text, Status status);
  }
}
