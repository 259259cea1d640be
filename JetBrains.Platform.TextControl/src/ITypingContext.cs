using System;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Stays for typing context.
  /// </summary>
  public interface ITypingContext : ITextControlHandlerContext
  {
    /// <summary>
    /// Character typed by the user that started this handler chain.
    /// </summary>
    char Char { get; }

    /// <summary>
    /// Assures that the action will be executed after document change is ended.
    /// </summary>
    /// <param name="action"></param>
    void QueueCommand(Action action);
  }
}
