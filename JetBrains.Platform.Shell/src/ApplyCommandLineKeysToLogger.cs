/*
 * Reads logging switches from the product command line once, at construction, and sets the global
 * Logger state; with no command line supplied it does nothing. The Internal key replaces the
 * Default debug listener with a debug-output log listener. Log or LogFile turns logging on, with
 * an optional file name and level.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.Application
{
  [EnvironmentComponent(Sharing.Product)]
  public sealed class ApplyCommandLineKeysToLogger
  {
    public const string SwitchLogNormal = "Normal";
    public const string SwitchLogVerbose = "Verbose";
    public const string SwitchLog = "Log";
    public const string SwitchLogFile = "LogFile";
    public const string SwitchLogLevel = "LogLevel";

    public ApplyCommandLineKeysToLogger([Optional] IProductCommandLine cmdline)
    {
      if (cmdline == null)
        return;

      if (cmdline.IsKeyDefined("Internal"))
      {
        Debug.Listeners.Remove("Default");
        Logger.AppendListener(new DebugOutputLogEventListener(string.Empty));
      }

      if (cmdline.IsKeyDefined(SwitchLogFile) || cmdline.IsKeyDefined(SwitchLog))
      {
        Logger.IsLoggingEnabled = true;
        string fname = cmdline.TryGetKeyValue(SwitchLogFile);
        if (!string.IsNullOrEmpty(fname))
          Logger.LogFileName = new FileSystemPath(fname);

        if (cmdline.IsKeyDefined(SwitchLogLevel))
        {
          string level = cmdline.TryGetKeyValue(SwitchLogLevel);
          // The comparison is exact and case-sensitive, so "verbose" shows the error. Logging then
          // stays enabled, and the file level is not changed by this code.
          if (level == SwitchLogNormal)
            Logger.FileLoggingLevel = LoggingLevel.NORMAL;
          else if (level == SwitchLogVerbose)
            Logger.FileLoggingLevel = LoggingLevel.VERBOSE;
          else MessageBox.ShowError(string.Format("/{0}: Unknown logging level {1}.", SwitchLogLevel, level));
        }
        else
          Logger.FileLoggingLevel = LoggingLevel.NORMAL;
      }
    }
  }
}
