/*
 * Disposable scope that logs "+comment" on entry and "-comment" on exit, raising
 * Logger.IndentLevel meanwhile so that inner log lines are padded two more spaces. An empty
 * comment skips both messages but still indents.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public struct LogCookie : IDisposable
  {
    private readonly string myComment;

    public LogCookie(string comment)
    {
      myComment = comment;

      if (comment != "")
        Logger.LogMessage(LoggingLevel.NORMAL, "+" + comment);

      Logger.IndentLevel++;
    }

    public static void Execute([NotNull] string comment, [NotNull] Action F) {
      if (comment == null) throw new ArgumentNullException("comment");
      if (F == null) throw new ArgumentNullException("F");

      using (new LogCookie(comment)) {
        F();
      }
    }

    #region Implementation of IDisposable

    /// <summary>
    /// The indent drops before the closing message, so "-comment" lines up with "+comment".
    /// </summary>
    public void Dispose() {
      Logger.IndentLevel--;

      if (myComment != "")
        Logger.LogMessage(LoggingLevel.NORMAL, "-" + myComment);
    }

    #endregion
  }
}
