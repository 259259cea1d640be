using System.Diagnostics;
using System.IO;

namespace MSBuild.Tests
{
  /// <summary>
  /// Builds a project file of tests/MSBuild with Mono's xbuild and the logger from the root bin/.
  /// </summary>
  public static class XBuild
  {
    public static readonly string Root =
      Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../.."));

    /// <summary>
    /// configuration: a properties file of tests/MSBuild with the agent's configuration parameters,
    /// or null for none.
    /// </summary>
    public static string Run(string projectFile, string configuration, out int exitCode, string target = null)
    {
      string logger = Path.Combine(Root, "bin/JetBrains.BuildServer.MSBuildLoggers.dll");
      var start = new ProcessStartInfo("xbuild",
        "/nologo /noconsolelogger /logger:JetBrains.BuildServer.MSBuildLoggers.MSBuildLogger," + logger +
        (target == null ? "" : " /t:" + target) + " " + Path.Combine(Root, "tests/MSBuild/" + projectFile))
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        WorkingDirectory = Root,
      };
      start.EnvironmentVariables["SYNELIO_CONFIGURATION_PROPERTIES_FILE"] =
        configuration == null ? "" : Path.Combine(Root, "tests/MSBuild/" + configuration);
      using (var process = Process.Start(start))
      {
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        exitCode = process.ExitCode;
        return output;
      }
    }
  }
}
