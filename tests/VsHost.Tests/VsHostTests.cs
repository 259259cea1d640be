using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace VsHost.Tests
{
  /// <summary>
  /// The stand-in Visual Studio (stubs/VisualStudioHost, beside the tests) starts the test package in a process of its
  /// own, as the IDE does: one platform host per process. What the host and the package tell on standard output is
  /// checked, line by line.
  /// </summary>
  public class VsHostTests
  {
    private static string[] RunHost(params string[] ideArgs)
    {
      var dir = Path.GetDirectoryName(new Uri(typeof(VsHostTests).Assembly.CodeBase).LocalPath);
      var args = new[] {"VisualStudioHost.exe", "VsHost.Tests.dll", typeof(TestPackage).FullName}.Concat(ideArgs);
      var start = new ProcessStartInfo("mono", string.Join(" ", args))
      {
        WorkingDirectory = dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
      };
      // a home and settings folder of this run only
      var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "VsHost.Tests." + Guid.NewGuid().ToString("N"))).FullName;
      start.EnvironmentVariables["HOME"] = home;
      start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
      try
      {
        using (var process = Process.Start(start))
        {
          var output = process.StandardOutput.ReadToEnd();
          Assert.True(process.WaitForExit(300000), "The host did not end.");
          Assert.True(process.ExitCode == 0, "The host ended with " + process.ExitCode + ":\n" + output);
          return output.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        }
      }
      finally
      {
        Directory.Delete(home, true);
      }
    }

    private static int IndexOf(string[] lines, string line)
    {
      int index = Array.IndexOf(lines, line);
      Assert.True(index >= 0, "No line '" + line + "' in:\n" + string.Join("\n", lines));
      return index;
    }

    [Fact]
    public void HostStartsAndClosesThePackage()
    {
      var lines = RunHost();
      // SetSite: the package asks whether the IDE is up, the platform's host takes the IDE's version from the shell and
      // starts its environment in the configuration of that version
      int zombie = IndexOf(lines, "[VS] IVsShell.GetProperty(-9014) = 0, pvar: False");
      int version = IndexOf(lines, "[VS] IVsShell.GetProperty(-9068) = 0, pvar: \"11.0.50727.1 (stand-in host)\"");
      int environment = IndexOf(lines, "[package] host environment: VS1100");
      int sited = IndexOf(lines, "[VS] IVsPackage.SetSite = 0x00000000");
      Assert.True(zombie < version && version < environment && environment < sited);
      // the environment composes the product with its part for the IDE 11.0, which sees the IDE's version
      int composed = IndexOf(lines, "[package] product VsHostTests composed");
      int part = IndexOf(lines, "[package] Vs11Part started in the IDE 11.0.50727.1");
      // closing ends the product and its parts and lets go of the shell's sinks before Close returns
      int queryClose = IndexOf(lines, "[VS] IVsPackage.QueryClose = 0x00000000, can close: True");
      int partEnded = IndexOf(lines, "[package] Vs11Part ended");
      int productEnded = IndexOf(lines, "[package] product VsHostTests ended");
      int unadvised = IndexOf(lines, "[VS] IVsShell.UnadviseShellPropertyChanges(1) = 0");
      int closed = IndexOf(lines, "[VS] IVsPackage.Close = 0x00000000");
      Assert.True(sited < part && sited < composed && part < queryClose && composed < queryClose);
      Assert.True(queryClose < partEnded && queryClose < productEnded && partEnded < closed && productEnded < closed && unadvised < closed);
    }

    [Fact]
    public void EnvironmentConfigurationFollowsTheIdeVersion()
    {
      // VS + two-digit major + two-digit minor: the IDE 10.0 gives VS1000, whose product leaves out the 11.0 part
      var lines = RunHost("10.0.40219.1");
      IndexOf(lines, "[package] host environment: VS1000");
      IndexOf(lines, "[package] product VsHostTests composed");
      Assert.DoesNotContain(lines, line => line.Contains("Vs11Part"));
    }
  }
}
