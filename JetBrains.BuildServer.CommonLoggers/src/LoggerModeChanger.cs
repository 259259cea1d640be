using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.Container;

namespace JetBrains.BuildServer.CommonLoggers
{
  /// <summary>
  /// Loaded by the programs that run as build steps (EnsureLoaded): switches the service message
  /// output to the process's standard output stream (see ServiceMessageOutput), so that the lines
  /// reach the agent even while Console.Out is redirected.
  /// </summary>
  [ComponentImplementation]
  public class LoggerModeChanger
  {
    public LoggerModeChanger(ServiceMessageOutput output)
    {
      output.UseStandardOutputStream();
    }
  }
}
