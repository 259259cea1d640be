using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util {
    /// <summary>
    /// Summary description for Logger.
    /// </summary>
public static class Logger {
    public static bool AllowExceptions { get; set; }

    private static readonly string LOG_FILENAME_ENV_VARIABLE = "JETBRAINS_LOG";

    #region LogMessage

    /// <summary>
    /// A null message is reported as an exception and then logged as "Null" rather than throwing.
    /// Listener failures are logged silently and rethrown only when AllowExceptions is set.
    /// </summary>
    public static void LogMessage(LoggingLevel level, [NotNull][Localizable(false)] string message) {
      if (message == null)
      {
        LogExceptionEx(new ArgumentNullException("message"), "", false);
        message = "Null";
      }

      // Lower levels are more important, so the file gets only entries at or above
      // FileLoggingLevel in importance. Listeners always receive every entry, whatever its level.
      if (level <= FileLoggingLevel) {
        var dt = DateTime.Now;
        Log("{0:T}.{3:000}: Thread:{1}: {2}", dt, Thread.CurrentThread.ManagedThreadId, message, dt.Millisecond);
      }

      // A snapshot of the array is taken; AppendListener and RemoveListener replace the array
      // rather than changing it, so iterating needs no lock.
      var listeners = ourLogListeners;
      if (listeners.Length > 0) {
        foreach (var logEventListener in listeners) {
          try {
            logEventListener.OnMessage(message, level);
          }
          catch (Exception e) {
            LogExceptionSilently(e);
            if (AllowExceptions) throw;
          }
        }
      }
    }

    [StringFormatMethod("format")]
    public static void LogMessage(LoggingLevel level, [NotNull][Localizable(false)] string format, [NotNull] params object[] args) {
      LogMessage(level, string.Format(format, args));
    }

    [StringFormatMethod("format")]
    public static void LogMessage(
                             [NotNull][Localizable(false)] string format,
                             [NotNull] params object[] args) {
      LogMessage(LoggingLevel.NORMAL, format, args);
    }

    public static void LogMessage(
                             [NotNull][Localizable(false)] string message) {
      LogMessage(LoggingLevel.NORMAL, message);
    }

    #endregion

    #region Log error

    /// <summary>
    /// Logs the message about the error in the internal log and dispatches it to listeners.
    /// </summary>
    /// <param name="message">The text of the message.</param>
    /// <remarks>This method will automatically attach current stack trace (<see cref="Environment.StackTrace"/>).</remarks>
    public static void LogError([NotNull] string message) {
      if (message == null) {
        LogExceptionEx(new ArgumentNullException("message"), "", false);
        message = "Null";
      }

      // The error passes through LogMessage, reaches listeners via OnError, and is then logged as
      // a LoggerException. A listener can therefore see one error three times: as a message, as an
      // error, and as an exception.
      LogMessage(LoggingLevel.NORMAL, ErrorMessagePrefix + ": " + message);

      var listeners = ourLogListeners;
      if (listeners.Length > 0) {
        foreach (var logEventListener in listeners)
          try {
            logEventListener.OnError(message);
          }
          catch (Exception e) {
            LogExceptionSilently(e);
            if (AllowExceptions) throw;
          }
      }

      LogException(new LoggerException(message, null, 0, LoggerException.ToStringBehavior.RenderExceptionFullText));
    }

    [StringFormatMethod("format")]
    public static void LogError([NotNull][Localizable(false)] string format, [NotNull] params object[] args) {
      LogError(string.Format(format, args));
    }

    #endregion

    #region LogException

    /// <summary>
    /// Logs the exception object in the internal log file and dispatches it to listeners.
    /// </summary>
    /// <param name="ex">The exception to log.</param>
    /// <remarks>There is no need to log the stack trace of the exception caught as it is logged automatically. 
    /// However, the stack trace from the current point will be logger with the exception.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="ex"/> is <c>null</c>.</exception>
    public static void LogException([NotNull] this Exception ex) {
      LogExceptionEx(ex, "", true);
    }

    /// <summary>
    /// Logs the exception object in the internal log file and dispatches it to listeners.
    /// </summary>
    /// <param name="comment">Comment to be logged together with the exception. It can describe the flow of the execution.</param>
    /// <param name="ex">The exception to log.</param>
    /// <remarks>There is no need to log the stack trace of the exception caught as it is logged automatically. 
    /// However, the stack trace from the current point will be logger with the exception.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="ex"/> is <c>null</c>.</exception>
    public static void LogException(
                                          [NotNull][Localizable(false)] string comment,
                                          [NotNull] Exception ex) {
      LogExceptionEx(ex, comment, true);
    }

    public static void LogExceptionEx(
                             [NotNull] Exception ex,
                             [NotNull][Localizable(false)] string comment,
                             bool bDumpCurrentStack) {
      // With AllowExceptions set, nothing is logged and the exception is rethrown wrapped, which
      // makes failures visible.
      if (AllowExceptions)
        throw new Exception(ex.Message, ex);

      var e = LoggerException.WrapException(ex, comment, bDumpCurrentStack);

      const LogExceptionCoreFlags flags = LogExceptionCoreFlags.WriteLog |
                                           LogExceptionCoreFlags.NotifyListeners | LogExceptionCoreFlags.RenderExceptionData;

      LogExceptionCore(e, flags);
    }

    /// <summary>
    /// Writes only to the file, never to listeners. Full exception data is rendered only at VERBOSE
    /// level, because rendering costs more.
    /// </summary>
    public static void LogExceptionSilently([NotNull] this Exception ex) {
      var flags = LogExceptionCoreFlags.WriteLog;
      if (FileLoggingLevel == LoggingLevel.VERBOSE)
        flags |= LogExceptionCoreFlags.RenderExceptionData;
      var e = new LoggerException(null, ex, 0, LoggerException.ToStringBehavior.BaseException);

      LogExceptionCore(e, flags);
    }

    [Flags]
    private enum LogExceptionCoreFlags {
      WriteLog = 1,
      NotifyListeners = 2,
      RenderExceptionData = 4
    }

    private static void LogExceptionCore([NotNull] Exception ex, LogExceptionCoreFlags flags) {
      if (ex == null) {
        LogExceptionEx(new ArgumentNullException("ex"), "LogException was called without an exception object.", true);
        return;
      }

      // ThreadAbortException is left out of the log entirely.
      if (ex is ThreadAbortException)
        return;

      if ((flags & LogExceptionCoreFlags.WriteLog) != 0)
        LogExceptionCore_WriteLog(ex, flags);

      if ((flags & LogExceptionCoreFlags.NotifyListeners) != 0)
        LogExceptionCore_NotifyListeners(ex);
    }

    private static void LogExceptionCore_NotifyListeners([NotNull] Exception ex) {
      var listeners = ourLogListeners;
      if (listeners.Length == 0)
        return;

      foreach (var logEventListener in listeners) {
        try {
          logEventListener.OnException(ex);
        }
        catch (Exception e) {
          // A listener that throws is logged to the file only. Because listeners are not notified
          // again here, one listener failing cannot set off another round of notifications.
          LogExceptionSilently(e);
        }
      }
    }

    private static void LogExceptionCore_WriteLog([NotNull] Exception ex, LogExceptionCoreFlags flags) {
      if (ex == null) {
        LogExceptionEx(new ArgumentNullException("ex"), "LogException was called without an exception object.", true);
        return;
      }

      try {
        var exceptionString = (flags & LogExceptionCoreFlags.RenderExceptionData) != 0
                                ? ExceptionRenderer.RenderException(ex)
                                : new ExceptionText(ex.Message, ex.ToString());

        // When listeners are notified, the one-line summary passes through LogMessage so that they
        // get it; otherwise it goes to the file only. The full text
        // is written to the file only, followed by a blank separator line.
        var summary = ExceptionMessagePrefix + ": " + exceptionString.Message;
        if ((flags & LogExceptionCoreFlags.NotifyListeners) != 0)
          LogMessage(LoggingLevel.NORMAL, summary);
        else if (LoggingLevel.NORMAL <= FileLoggingLevel) {
          var dt = DateTime.Now;
          Log("{0:T}.{3:000}: Thread:{1}: {2}", dt, Thread.CurrentThread.ManagedThreadId, summary, dt.Millisecond);
        }

        Log(exceptionString.FullText);
        Log("");
      }
      catch {
        // We can not do anything (ex.Message can also fail in VerifyError)
      }
    }

    #endregion

    #region Listener managing

    private static readonly object ourLogListenersWriteLock = new object();
    /// <summary>
    /// This array is never changed in place. Writers swap in a new array under the lock, and
    /// readers take the reference without locking.
    /// </summary>
    private static ILogEventListener[] ourLogListeners = EmptyArray<ILogEventListener>.Instance;

    /// <summary>
    /// Adds new listener object for error/exception logging.
    /// Each new added listener will be notified about Error/Exception.
    /// </summary>
    /// <param name="listener">The listener to add.</param>
    /// <returns>Removes an event listener in the dispose method.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="listener"/> is <c>null</c>.</exception>
    [NotNull]
    public static IDisposable AppendListener([NotNull] ILogEventListener listener) {
      if (listener == null) {
        LogExceptionEx(new ArgumentNullException("listener"), "", false);
        return Disposable.Empty;
      }

      lock (ourLogListenersWriteLock) {
        // A listener already present, compared with Equals, is not added again. The caller then
        // gets a no-op disposable, so disposing it will not remove the registration that already
        // exists.
        if (ourLogListeners.Contains(listener))
          return Disposable.Empty;

        ourLogListeners = ourLogListeners.Concat(listener).ToArray();
      }

      return Disposable.CreateAction(() => RemoveListener(listener));
    }


    /// <summary>
    /// Removes the listener object from the notification list.
    /// </summary>
    /// <param name="listener">The listener to remove.</param>
    /// <exception cref="ArgumentNullException"><paramref name="listener"/> is <c>null</c>.</exception>
    public static void RemoveListener([NotNull] ILogEventListener listener) {
      if (listener == null) {
        LogExceptionEx(new ArgumentNullException("listener"), "", false);
        return;
      }

      lock (ourLogListenersWriteLock) {
        var logListeners = ourLogListeners;
        ourLogListeners = logListeners.Where(item => item != listener).ToArray();
      }
    }

    #endregion

    #region Assert

    /// <summary>
    /// Checks whether the condition is <c>true</c> and <see cref="Logger.Fail(string)"/> if it's not.
    /// This method is executed when the JET_MODE_ASSERT macro is defined.
    /// </summary>
    /// <param name="condition">The condition to check.</param>
    /// <param name="message">The message.</param>
    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod]
    public static void Assert(bool condition, [NotNull][Localizable(false)] string message) {
      if (!condition)
        Fail(message);
    }

    /// <summary>
    /// Checks whether the condition is <c>true</c> and <see cref="Logger.Fail(string)"/> if it's not.
    /// This method is executed when the JET_MODE_ASSERT macro is defined.
    /// </summary>
    /// <param name="condition">The condition to check.</param>
    /// <param name="format">The format of the message.</param>
    /// <param name="args">The arguments of the message.</param>
    [Conditional("JET_MODE_ASSERT")]
    [AssertionMethod]
    [StringFormatMethod("format")]
    public static void Assert(bool condition, [NotNull][Localizable(false)] string format, [NotNull] params object[] args) {
      if (!condition)
        Fail(format, args);
    }

    /// <summary>
    /// Logs the message as an error, prefixed by <see cref="Logger.ErrorMessagePrefix"/>.
    /// </summary>
    /// <param name="messageText">The text of the message.</param>
    [AssertionMethod]
    public static void Fail([NotNull][Localizable(false)] string messageText) {
      if (messageText == null) {
        LogExceptionEx(new ArgumentNullException("messageText"),
                            "", false);
        messageText = "Null";
      }

      LogError(messageText);
    }

    /// <summary>
    /// Logs the message about the internal logic error.
    /// </summary>
    /// <param name="format">The format of the message</param>
    /// <param name="args">The arguments of the message.</param>
    [AssertionMethod]
    [StringFormatMethod("format")]
    public static void Fail([Localizable(false)] string format, [NotNull] params object[] args) {
      Fail(FormatStringSafe(format, args));
    }

    #endregion

    #region Production logging control

    /// <summary>
    /// The name of the folder under which log files are to be placed.
    /// </summary>
    public static readonly string LogsSubfolderName = "JetLogs";
    public static readonly string LogFileNamePrefix = "JetBrainsLog";
    public static readonly string LogFileExt = "log";
    public static readonly string ErrorMessagePrefix = "ERROR";
    public static readonly string ExceptionMessagePrefix = "EXCEPTION";

    /// <summary>
    /// Records only the start time for the PROFILE timing of BeginEvent and EndEvent. The comment
    /// is not stored.
    /// </summary>
    private struct LogEvent {
      public LogEvent(string comment) {
        GC.KeepAlive(comment);
        myStartTime = DateTime.Now;
      }

      #region Member access properties

      public DateTime StartTime {
        get { return myStartTime; }
      }

      #endregion

      #region Member fields

      private readonly DateTime myStartTime;

      #endregion
    }

    [NotNull]
    public static string GetLogFileNameWithoutExtension()
    {
        var dt = Process.GetCurrentProcess().StartTime;
        // Colons and dots are replaced so the timestamp can appear in a file name. A start time of
        // 2020-01-02T03:04:05 becomes 2020-01-02T03-04-05.
        var dtString = dt.ToString("s").Replace(":", "-").Replace(".", "-");

        var processName = Process.GetCurrentProcess().ProcessName.Replace(".", "_");

        // The product part of the file name comes from this assembly's own name. If the name does
        // not match the pattern, this method throws, and Init then falls back to having no log
        // file.
        var regex = new Regex(@"^JetBrains\.Platform\.(?<Name>.+)\.Util");
        var match = regex.Match(Assembly.GetExecutingAssembly().GetName().Name);
        if (!match.Success || StringUtil.IsEmpty(match.Groups["Name"].Value))
        {
            throw new InvalidOperationException(string.Format("Could not get the product name out of the assembly name “{0}” against “{1}”.",
                                                              Assembly.GetExecutingAssembly().GetName().Name, regex));
        }

        var productName = match.Groups["Name"].Value.Replace(".", "_");

        // The format is prefix.product.start.process#pid. Including the start time and the pid
        // keeps file names unique across processes.
        return string.Format("{0}.{1}.{2}.{3}#{4}", LogFileNamePrefix, productName, dtString, processName, Process.GetCurrentProcess().Id);
    }
    public static FileSystemPath LogFolderPath
    {
        get
        {
            return FileSystemDefinition.GetTempPath().Combine(LogsSubfolderName);
        }
    }

    #endregion

    #region Indent control

    private static int ourIndentLevel;

    public static int IndentLevel {
      get { return ourIndentLevel; }
      set { ourIndentLevel = value; }
    }

    #endregion

    #region Annotate

    [DebuggerStepThrough]
    public static void Annotate([NotNull] Action F, [NotNull] Action<Exception> FCommentException)
    {
      if (F == null)
        throw new ArgumentNullException("F");
      if (FCommentException == null)
        throw new ArgumentNullException("FCommentException");

      try
      {
        F();
      }
      catch (Exception e)
      {
        FCommentException(e);
        throw;
      }
    }

    #endregion

    #region Catch/Throw

    [DebuggerStepThrough]
    public static void Catch([InstantHandle][NotNull] Action action) {
      if (action == null)
        throw new ArgumentNullException("action");

      try {
        action();
      }
      catch (Exception e) {
        LogException(e);
      }
    }

    [DebuggerStepThrough]
    public static TValue Catch<TValue>([InstantHandle][NotNull] Func<TValue> F) {
      if (F == null)
        throw new ArgumentNullException("F");

      try {
        return F();
      }
      catch (Exception e) {
        LogException(e);
        return default(TValue);
      }
    }

    [DebuggerStepThrough]
    public static void Catch([NotNull] string comment, [InstantHandle][NotNull] Action action) {
      if (comment == null)
        throw new ArgumentNullException("comment");

      if (action == null)
        throw new ArgumentNullException("action");

      try {
        action();
      }
      catch (Exception e) {
        LogException(comment, e);
      }
    }

    [DebuggerStepThrough]
    public static void CatchIgnore([InstantHandle][NotNull] Action action) {
      if (action == null)
        throw new ArgumentNullException("action");

      try {
        action();
      }
      catch (Exception e) {
        DropException(e);
      }
    }

    [DebuggerStepThrough]
    public static void CatchSilent([InstantHandle][NotNull] Action action) {
      if (action == null)
        throw new ArgumentNullException("action");

      try {
        action();
      }
      catch (Exception e) {
        LogExceptionSilently(e);
      }
    }

    [DebuggerStepThrough]
    public static TValue CatchSilent<TValue>([InstantHandle][NotNull] Func<TValue> F) {
      if (F == null)
        throw new ArgumentNullException("F");

      try {
        return F();
      }
      catch (Exception e) {
        LogExceptionSilently(e);
        return default(TValue);
      }
    }

    #region Throw

    [DebuggerStepThrough]
    public static void DropException([NotNull] Exception ex) {
      if (ex == null)
        LogExceptionSilently(new Exception("DropException called with Null."));
    }

    #endregion

    #endregion

    #region Events

    [Conditional("PROFILE")]
    [UsedImplicitly]
    public static void BeginEvent([NotNull] string comment) {
      Log(comment);
      ourLoggedEvents.Push(new LogEvent(comment));
    }


    [Conditional("PROFILE")]
    [UsedImplicitly]
    public static void EndEvent() {
      var logEvent = (LogEvent) ourLoggedEvents.Pop();
      // Milliseconds is only the milliseconds component of the elapsed time, between 0 and 999,
      // not the total duration.
      Log(string.Format("Elapsed time: {0} ms", (DateTime.Now - logEvent.StartTime).Milliseconds));
    }

    public static string GetCurrentPad() {
      // Each level of indent adds two spaces, and open profile events count as levels too. One
      // event at IndentLevel 2 gives a pad of 6 spaces.
      return new string(' ', 2 * (ourLoggedEvents.Count + ourIndentLevel));
    }

    #endregion

    #region Logger Log

    private static Stack ourLoggedEvents = new Stack();

    private static FileSystemPath ourLogFileName;
    private static TextWriter ourLogWriter;
    private static readonly object ourLogWriterInitLock = new object();

    [StringFormatMethod("format")]
    [NotNull]
    public static string FormatStringSafe([Localizable(false)][NotNull] string format, [NotNull] params object[] args)
    {
        if (format == null)
            format = "Null";

        try
        {
            // If the format is malformed, the raw format string is logged with its arguments
            // appended in quotes, instead of throwing.
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            var text = new StringBuilder();
            text.Append(format);
            text.Append(" params:");
            foreach (var item in args)
            {
                text.AppendFormat(" “{0}”", item);
            }

            return text.ToString();
        }
    }

    private static void Log(object o, [NotNull] TextWriter logWriter)
    {
        try
        {
            logWriter.WriteLine(GetCurrentPad() + o);
            // Flushing after each line keeps the file complete even if the process dies.
            logWriter.Flush();
        }
        catch (Exception e) when (e is ObjectDisposedException || e is NotSupportedException) // a closed writer: Mono throws the latter
        {
        }
    }

    /// <summary>
    /// Sets/gets the logging level of messages written to the log file.
    /// </summary>
    public static LoggingLevel FileLoggingLevel { get; set; }

    public static void Flush() {
      if (ourLogWriter != null)
        ourLogWriter.Flush();
    }

    private static void Log([Localizable(false)] string s) {
      var logWriter = GetLogWriter();
      if (logWriter != null)
        Log(s, logWriter: logWriter);
    }

    private static void Log([Localizable(false)] string s, params object[] os)
    {
        var logWriter = GetLogWriter();
        if (logWriter != null)
            Log(os.Length > 0 ? FormatStringSafe(s, os) : s, logWriter: logWriter);
    }

    public static void CleanupOldLogFiles() {
      try
      {
        var currentUtcTime = DateTime.UtcNow;
        // Files whose last write was 8 days ago or more are deleted. Every file in the log folder
        // is checked, not only this process's files.
        var keepLogFilesFor = new TimeSpan(8, 0, 0, 0);

        FileSystemPath[] childFiles;
        try
        {
          if (!LogFolderPath.ExistsDirectory)
            return;
          childFiles = LogFolderPath.GetChildFiles("*").ToArray();
        }
        catch
        {
          return;
        }

        foreach (var file in childFiles)
        {
          try
          {
            // The age check compares UTC against UTC, so time zone and daylight saving changes do
            // not shift it. A file that is locked or cannot be deleted is skipped quietly.
            if (currentUtcTime - file.FileModificationTimeUtc >= keepLogFilesFor)
            {
              file.Delete();
              LogMessage(LoggingLevel.VERBOSE, "Deleting an old log file “{0}”.", file.Name);
            }
          }
          catch
          {
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// This returns null while logging is disabled or before a file can be chosen, so callers check
    /// for null.
    /// </summary>
    [NotNull]
    public static TextWriter GetLogWriter() {
      Init();
      return ourLogWriter;
    }

    public static FileSystemPath LogFile {
        get { return ourLogFileName; }
    }

    /// <summary>
    /// Sets/gets a log file name.
    /// </summary>
    public static FileSystemPath LogFileName {
      get { return ourLogFileName; }
      set {
        if (value == ourLogFileName)
          return;

        // Once the writer is open the file cannot be changed. The new name is still stored and
        // reported by LogFileName, but writing continues to the original file.
        if (ourLogWriter != null)
          LogError("Logger has already been initialized, can't change log file name.");

        ourLogFileName = value;
      }
    }

    private static bool ourLoggingEnabled;

    /// <summary>
    /// Sets/gets whether logging to the log file is enabled.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// <list type="bullet">
    /// <item>
    ///   <term>The logging cannot be disabled while logging is enabled and one or more entries have been written to the log.</term>
    /// </item>
    /// </list>
    /// </exception>
    public static bool IsLoggingEnabled {
      get { return ourLoggingEnabled; }
      set {
        // Disabling logging after the writer has opened throws. Only a writer that is already
        // open is checked here.
        if (!value)
        {
          if (ourLogWriter != null)
            throw new InvalidOperationException("Cannot disable logging while it is already in progress");
        }

        ourLoggingEnabled = value;
      }
    }

    /// <summary>
    /// Initialisation runs lazily on the first write. An explicit LogFileName takes priority, then
    /// the JETBRAINS_LOG variable, then the temp log folder. Opening the writer is done under a
    /// lock, so only one concurrent first call opens the file.
    /// </summary>
    public static void Init()
    {
        if (ourLogWriter != null)
            return;

        if (!ourLoggingEnabled)
            return;

        var logFileName = ourLogFileName;

        if (logFileName == null)
        {
            var logFileNameEnv = Environment.GetEnvironmentVariable(LOG_FILENAME_ENV_VARIABLE);
            if (logFileNameEnv != null)
            {
                // A "pid:" value is used as a base name, and the process id is appended so several
                // processes do not collide. For example, "pid:c:\x" becomes "c:\x.pid1234.log".
                if (logFileNameEnv.StartsWith("pid:", StringComparison.OrdinalIgnoreCase))
                {
                    var file = string.Format("{0}.pid{1}.log", logFileNameEnv.Substring("pid:".Length), Process.GetCurrentProcess().Id);
                    logFileName = new FileSystemPath(file);
                }
                else
                {
                    logFileName = new FileSystemPath(logFileNameEnv);
                }
            }
        }

        if (logFileName == null)
        {
            try
            {
                LogFolderPath.CreateDirectory();
                logFileName = LogFolderPath.Combine(GetLogFileNameWithoutExtension() + "." + LogFileExt);
            }
            catch (Exception)
            {
            }
        }

        ourLogFileName = logFileName;

        lock (ourLogWriterInitLock)
        {
        if (ourLogWriter != null)
            return;

        try
        {
            if (logFileName != null)
            {
                var stream = logFileName.OpenFileForAppendExclusive();
                ourLogWriter = TextWriter.Synchronized(new StreamWriter(stream));
            }
        }
        catch (Exception)
        {
            // If the file cannot be opened, TextWriter.Null is used. Because the writer is then
            // non-null, later calls skip initialisation and their output is thrown away.
            ourLogWriter = TextWriter.Null;
        }
        }

        CleanupOldLogFiles();
    }

    #endregion

    [NotNull]
    public static readonly ILogger Interface = LoggerLogger.Instance;

    #region Nested type: LoggerLogger

    /// <summary>
    /// Adapts the static Logger to ILogger. Informational origins go to the file only, and all
    /// other origins reach the listeners as well.
    /// </summary>
    private class LoggerLogger : ILogger {
      public static readonly LoggerLogger Instance = new LoggerLogger();

      #region Implementation of ILogger

      void ILogger.LogException(Exception ex, ExceptionOrigin origin) {
        if (origin is InformationalExorigin)
          LogExceptionSilently(ex);
        else
          LogException(ex);
      }

      void ILogger.LogOrThrowException(Exception ex, ExceptionOrigin origin) {
        if (origin is InformationalExorigin)
          LogExceptionSilently(ex);
        else
          LogException(ex);
      }

      void ILogger.LogMessage(string message, LoggingLevel level) {
        LogMessage(level, message);
      }

      #endregion
    }

    #endregion
  }
}
