/*
 * Turns MSBuild message, warning and error events into text messages, each written through the
 * shared log filter so that enclosing blocks are opened first. Ordinary messages are kept only
 * when the verbosity admits their importance or the text holds a service message; warnings and
 * errors are always written. Warnings and errors are formatted compiler-style, as file, position,
 * code and text.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using System;
  using System.Text;
  using JetBrains.BuildServer.CommonLoggers.Messages;
  using Microsoft.Build.Framework;

  /// <summary>
  /// Converts build messages into synelio message calls
  /// </summary>
  public class MSBuildMessageLogger : IDisposable
  {
    private readonly ITextMessage myLog;
    private readonly IServiceMessageDetector myDetrector;
    private readonly MSBuildVerbosity myVerbosity;
    private readonly MSBuildLogFilter myFilter;

    public MSBuildMessageLogger(ITextMessage log, IServiceMessageDetector detrector, MSBuildVerbosity verbosity, MSBuildLogFilter filter)
    {
      myLog = log;
      myDetrector = detrector;
      myVerbosity = verbosity;
      myFilter = filter;
    }

    public void Dispose()
    {
    }

    public void MessageRaised(BuildMessageEventArgs e)
    {
      var message = e.Message;
      // A service message passes even when the verbosity would drop a message of that importance.
      if (myVerbosity.LogMessage(e.Importance) || myDetrector.ContainsServiceMessage(message))
      {
        // Stays NORMAL for any importance value not listed in the switch.
        Status status = Status.NORMAL;
        switch (e.Importance)
        {
          // High, Normal and Low importance all map to NORMAL.
          case MessageImportance.High:
            status = Status.NORMAL;
            break;
          case MessageImportance.Low:
            status = Status.NORMAL;
            break;
          case MessageImportance.Normal:
            status = Status.NORMAL;
            break;
        }

        myFilter.LeafAction(delegate
                              {
                                myLog.Message(e.Timestamp, message, status);
                              });
      }
    }

    public void ErrorRaised(BuildErrorEventArgs e)
    {
      myFilter.LeafAction(delegate
                   {
                     myLog.Message(e.Timestamp, PresentErrorMessage(e), Status.FAILURE);
                   });
    }

    public void WarningRaised(BuildWarningEventArgs e)
    {
      myFilter.LeafAction(delegate
                            {
                             myLog.Message(e.Timestamp, PresentWarningMessage(e), Status.WARNING);
                            });
    }

    private static string PresentErrorMessage(BuildErrorEventArgs e)
    {
      StringBuilder sb = new StringBuilder();

      if (!String.IsNullOrEmpty(e.File))
      {
        sb.Append(e.File);
      }

      if (e.LineNumber > 0)
      {
        sb.AppendFormat("({0}, {1}): ", e.LineNumber, e.ColumnNumber);
      }
      else if (sb.Length > 0)
      {
        sb.Append(" ");
      }

      if (!String.IsNullOrEmpty(e.Code))
      {
        sb.AppendFormat("error {0}: ", e.Code);
      }

      sb.Append(e.Message);
      return sb.ToString();
    }

    /// <summary>
    /// Same layout as PresentErrorMessage, with "warning" before the code; with no file, line or
    /// code, only the message text remains.
    /// </summary>
    private static String PresentWarningMessage(BuildWarningEventArgs e)
    {
      StringBuilder sb = new StringBuilder();
      if (!String.IsNullOrEmpty(e.File))
      {
        sb.Append(e.File);
      }

      if (e.LineNumber > 0)
      {
        sb.AppendFormat("({0}, {1}): ", e.LineNumber, e.ColumnNumber);
      }
      else if (sb.Length > 0)
      {
        sb.Append(" ");
      }

      if (!String.IsNullOrEmpty(e.Code))
      {
        sb.AppendFormat("warning {0}: ", e.Code);
      }

      sb.Append(e.Message);
      return sb.ToString();
    }
  }
}
