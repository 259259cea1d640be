using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.BuildServer.CommonLoggers
{
  public interface IProcessRun
  {
    /// <summary>
    /// Runs the executable under the requested runtime, waits, and returns its exit code.
    /// </summary>
    int RunWithCommandLine(PlatformVersion version, PlatformType platform, string executable, string[] arguments);
  }
}
