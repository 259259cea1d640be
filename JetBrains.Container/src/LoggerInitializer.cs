using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace JetBrains.Container
{
  /// <summary>
  /// Sets up and shuts down the logging of a program.
  /// </summary>
  public interface ILoggerInitializer
  {
    void InitializeLogging();
    void ShutdownLogging();
    bool IsInitialized { get; }
  }

  /// <summary>
  /// Configures log4net from the files named by the entry assembly's
  /// <see cref="Log4NetDefaultConfigAttribute"/>, relative to that assembly's folder: the debug
  /// file when it exists, else the default one. Without the attribute or the files log4net stays
  /// unconfigured and logs nothing, so a program's standard output carries only its own lines.
  /// With OverrideXmlConfigFiles false, a log4net configuration made earlier is kept.
  /// </summary>
  public class Log4netDefaultLoggerInitializer : ILoggerInitializer
  {
    private bool myIsInitialized;

    public void InitializeLogging()
    {
      if (myIsInitialized)
        return;
      myIsInitialized = true;

      Assembly entry = Assembly.GetEntryAssembly();
      if (entry == null)
        return;

      object[] attributes = entry.GetCustomAttributes(typeof(Log4NetDefaultConfigAttribute), false);
      if (attributes.Length == 0)
        return;

      var attribute = (Log4NetDefaultConfigAttribute) attributes[0];
      if (!attribute.OverrideXmlConfigFiles && LogManager.GetRepository().Configured)
        return;

      string dir = Path.GetDirectoryName(entry.Location) ?? ".";
      foreach (string path in new[] {attribute.DebugConfigPath, attribute.ConfigPath})
      {
        if (string.IsNullOrEmpty(path))
          continue;
        var file = new FileInfo(Path.Combine(dir, path));
        if (!file.Exists)
          continue;
        XmlConfigurator.Configure(file);
        return;
      }
    }

    public void ShutdownLogging()
    {
      if (!myIsInitialized)
        return;
      myIsInitialized = false;
      LogManager.Shutdown();
    }

    public bool IsInitialized
    {
      get { return myIsInitialized; }
    }
  }

  public static class LogManagerHelper
  {
    /// <summary>
    /// The logger named after the class whose static field or method calls this.
    /// </summary>
    public static ILog GetCurrentClassLogger()
    {
      Type type = new StackFrame(1, false).GetMethod().DeclaringType;
      return LogManager.GetLogger(type);
    }
  }
}
