using Xunit;

namespace MSBuild.Tests
{
  /// <summary>
  /// Messages of the build through the logger in Mono's xbuild (which hands the logger the verbosity Quiet, so only
  /// messages that carry a service message pass).
  /// </summary>
  public class MSBuildMessageLoggerTests
  {
    [Fact]
    public void PlainLinesOfHighAndNormalImportanceAreNormalMessages()
    {
      int exitCode;
      string output = XBuild.Run("ToolOutput.proj", null, out exitCode);

      Assert.Equal(0, exitCode);
      Assert.Matches("##synelio\\[message text='Tests passed: 3' status='NORMAL'[^\\n]*\\n##synelio\\[buildNumber number='2.0'\\]", output);
      Assert.Matches("##synelio\\[message text='Tests passed: 4' status='NORMAL'[^\\n]*\\n##synelio\\[buildNumber number='2.1'\\]", output);
    }
  }
}
