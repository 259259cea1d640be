/*
 * Reports exceptions as console text, writing to standard error and then to standard output, each
 * at its own detail level. Notify and RequireAction do the same thing, and Log does nothing. When
 * the service is built with a color, the console foreground color is switched for the writes and
 * restored afterwards.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class StdErrExceptionReportService : IExceptionReportService
  {
    /// <summary>
    /// None writes nothing, Message writes the rendered message with the optional prefix, and
    /// FullText writes the full rendered text.
    /// </summary>
    public enum DetailsLevel
    {
      None,
      Message,
      FullText
    }

    private readonly bool myUseConsoleColor;
    private readonly ConsoleColor myErrorColor;
    private readonly DetailsLevel myLevelStdErr;
    private readonly DetailsLevel myLevelStdOut;
    [CanBeNull]
    private readonly string myPrefixOnMessage;

    /// <summary>
    /// Chains to the uncolored constructor, then turns color on.
    /// </summary>
    public StdErrExceptionReportService(DetailsLevel levelStdErr, DetailsLevel levelStdOut, string sPrefixOnMessage,
                                        ConsoleColor errorColor)
      : this(levelStdErr, levelStdOut, sPrefixOnMessage)
    {
      myUseConsoleColor = true;
      myErrorColor = errorColor;
    }

    public StdErrExceptionReportService(DetailsLevel levelStdErr, DetailsLevel levelStdOut, 
                                        [CanBeNull] string sPrefixOnMessage)
    {
      myLevelStdErr = levelStdErr;
      myLevelStdOut = levelStdOut;
      myPrefixOnMessage = sPrefixOnMessage;
    }

    private void OnException(ExceptionData ex)
    {
      // The saved color is only put back when color is on; finally restores it even if a write
      // throws.
      ConsoleColor fromColor = (myUseConsoleColor ? Console.ForegroundColor : ConsoleColor.DarkGray);
      try
      {
        if (myUseConsoleColor)
          Console.ForegroundColor = myErrorColor;
        OnException_Stream(ex, Console.Error, myLevelStdErr);
        OnException_Stream(ex, Console.Out, myLevelStdOut);
      } finally
      {
        if (myUseConsoleColor)
          Console.ForegroundColor = fromColor;
      }
    }

    private void OnException_Stream(ExceptionData ex, TextWriter output, DetailsLevel level)
    {
      switch (level)
      {
        case DetailsLevel.Message:
          string message = ex.RenderedException.Message;
          // With prefix ERR and message Boom, the written line is "ERR Boom".
          if (!StringUtil.IsEmpty(myPrefixOnMessage))
            message = myPrefixOnMessage + " " + message;
          output.WriteLine(message);
          break;
        case DetailsLevel.None:
          break;
        case DetailsLevel.FullText:
        // Any value outside the enum is treated as FullText.
        default:
          output.WriteLine(ex.RenderedException.FullText);
          break;
      }
    }

    void IExceptionReportService.Log(ExceptionData exception)
    {
    }

    void IExceptionReportService.Notify(ExceptionData exception)
    {
      OnException(exception);
    }

    void IExceptionReportService.RequireAction(ExceptionData exception)
    {
      OnException(exception);
    }
  }
}
