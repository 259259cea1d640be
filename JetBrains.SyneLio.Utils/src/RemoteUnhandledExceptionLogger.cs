using System;

namespace JetBrains.SyneLio.Utils
{
  /// <summary>
  /// Reports the unhandled exceptions of another application domain to a logger of this one.
  /// </summary>
  public class RemoteUnhandledExceptionLogger : EternalMarshalByRef
  {
    public interface IErrorLogger
    {
      void Error(string message);
    }

    /// <summary>
    /// Lives in the logger's domain; the watched domain calls it through remoting.
    /// </summary>
    private class LoggerProxy : EternalMarshalByRef
    {
      private readonly IErrorLogger myLogger;

      public LoggerProxy(IErrorLogger logger)
      {
        myLogger = logger;
      }

      public void Error(string message)
      {
        myLogger.Error(message);
      }
    }

    private object myProxy;

    public static void StartLogging(AppDomain domain, IErrorLogger logger)
    {
      var type = typeof (RemoteUnhandledExceptionLogger);
      var watcher = (RemoteUnhandledExceptionLogger) domain.CreateInstanceFromAndUnwrap(
        AssemblyHelper.GetAssemblyPath(type.Assembly), type.FullName);
      watcher.Watch(new LoggerProxy(logger));
    }

    /// <summary>
    /// Runs in the watched domain.
    /// </summary>
    public void Watch(object proxy)
    {
      myProxy = proxy;
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      var exception = e.ExceptionObject as Exception;
      var text = "Unhandled exception in application domain " + AppDomain.CurrentDomain.FriendlyName
                 + (e.IsTerminating ? " (terminating)" : "") + ": "
                 + (exception != null ? ExceptionFormatter.FormatExceptionWithMessage(exception) : Convert.ToString(e.ExceptionObject));
      try
      {
        ((LoggerProxy) myProxy).Error(text);
      }
      catch (Exception)
      {
        Console.Error.WriteLine(text);
      }
    }
  }
}
