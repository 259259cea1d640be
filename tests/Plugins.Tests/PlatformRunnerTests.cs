/*
 * Starts bin's PlatformProcessRunner with a platform, a runtime version, PluginsData.exe and that
 * program's arguments. It checks that the target's echoed arguments and exit code come back for an
 * MSIL/v2.0 pair and an x86/v4.0 pair, and that two arguments alone print the usage with code 255.
 */
using Xunit;

namespace Plugins.Tests
{
  public class PlatformRunnerTests
  {
    private const string Runner = "bin/JetBrains.SyneLio.PlatformProcessRunner.exe";
    private const string Data = "tests/PluginsData/bin/PluginsData.exe";

    [Fact]
    public void RunsTheProgramInProcessWhenThePlatformMatches()
    {
      string output;
      // Programs quotes each argument, so "two words" arrives as one argument after "7".
      Assert.Equal(7, Programs.Run(Runner, out output, "MSIL", "v2.0", Data, "7", "two words"));
      Assert.Contains("PluginsData args: 7|two words", output);
    }

    [Fact]
    public void RestartsForAnotherRuntimeAndPassesTheExitCodeBack()
    {
      string output;
      Assert.Equal(5, Programs.Run(Runner, out output, "x86", "v4.0", Data, "5"));
      Assert.Contains("PluginsData args: 5", output);
    }

    [Fact]
    public void TooFewArgumentsPrintTheUsage()
    {
      string output;
      Assert.Equal(255, Programs.Run(Runner, out output, "x86", "v4.0"));
      Assert.Contains("Usage:", output);
      Assert.Contains("<assembly to run> [arguments]", output);
    }
  }
}
