/*
 * Builds the project files of tests/MSBuild through XBuild.Run and checks the service messages the
 * logger writes. It covers block nesting for projects, targets and tasks, which messages pass the
 * verbosity, each custom task's message, and the NUnit task that runs the launcher. Build strips
 * the timestamp and flowId attributes and carriage returns so that whole lines compare with fixed
 * text. Expected lines joined with "\n" therefore also prove that nothing comes between them.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace MSBuild.Tests
{
  /// <summary>
  /// Builds the project files of tests/MSBuild in Mono's xbuild with the logger attached and reads
  /// the service messages it writes.
  /// </summary>
  public class MSBuildLoggerTests
  {
    /// <summary>
    /// Each pattern also takes its leading space, so "[message text='x' timestamp='t']" becomes
    /// exactly "[message text='x']".
    /// </summary>
    private static readonly string[] NoTimes = {" timestamp='[^']*'", " flowId='[^']*'"};

    private static string Build(string project, string configuration, out int exitCode, string target = null)
    {
      string output = XBuild.Run(project, configuration, out exitCode, target);
      foreach (var pattern in NoTimes)
        output = Regex.Replace(output, pattern, "");
      // Removing "\r" lets the "\n"-joined expected lines match whatever line endings the process
      // wrote.
      return output.Replace("\r", "");
    }

    [Fact]
    public void ProjectTargetAndTaskBlocksNestAroundTheWarningAndTheError()
    {
      int exitCode;
      // logTargets.properties is passed to the logger as the agent configuration, and the Error
      // target's error makes the build fail.
      string output = Build("WarningAndError.proj", "logTargets.properties", out exitCode);

      Assert.NotEqual(0, exitCode);
      Assert.Contains(string.Join("\n",
        "##synelio[blockOpened name='tests/MSBuild/WarningAndError.proj' description='Build default targets' blockType='TARGET']",
        "##synelio[blockOpened name='Build' blockType='TARGET']",
        "##synelio[blockOpened name='Warning' blockType='TARGET_NODE']",
        "##synelio[message text='a.cs warning CS0168: unused variable' status='WARNING']",
        "##synelio[blockClosed name='Warning' blockType='TARGET_NODE']",
        "##synelio[blockOpened name='Error' blockType='TARGET_NODE']",
        "##synelio[message text='b.cs error CS1002: missing semicolon' status='FAILURE']",
        "##synelio[blockClosed name='Error' blockType='TARGET_NODE']",
        "##synelio[blockClosed name='Build' blockType='TARGET']",
        "##synelio[message text='Project tests/MSBuild/WarningAndError.proj failed.' errorDetails='' status='ERROR']",
        "##synelio[blockClosed name='tests/MSBuild/WarningAndError.proj' blockType='TARGET']"), output);
      // the Prepare target logs nothing at xbuild's verbosity: its empty block is left out
      Assert.DoesNotContain("name='Prepare'", output);
    }

    [Fact]
    public void WithoutConfigurationTargetsAndTasksFollowTheVerbosityButProblemsStillShow()
    {
      int exitCode;
      // With null, XBuild.Run sets the configuration variable to an empty string; the warning and
      // the error must then follow the project block directly, with no target block in between.
      string output = Build("WarningAndError.proj", null, out exitCode);

      Assert.Contains(string.Join("\n",
        "##synelio[blockOpened name='tests/MSBuild/WarningAndError.proj' description='Build default targets' blockType='TARGET']",
        "##synelio[message text='a.cs warning CS0168: unused variable' status='WARNING']",
        "##synelio[message text='b.cs error CS1002: missing semicolon' status='FAILURE']"), output);
      Assert.DoesNotContain("name='Build'", output);
    }

    [Fact]
    public void AMessageBelowTheVerbosityPassesOnlyWhenItCarriesAServiceMessage()
    {
      int exitCode;
      // Only the Messages target runs: its service message must get through while the plain
      // low-importance line is left out.
      string output = Build("Tasks.proj", null, out exitCode, "Messages");

      Assert.Contains("##synelio[buildNumber number='9.9']", output);
      Assert.DoesNotContain("plain low message", output);
    }

    // xbuild hands the logger the verbosity Quiet, so only messages that carry a service message pass.
    [Fact]
    public void PlainLinesOfHighAndNormalImportanceAreNormalMessages()
    {
      int exitCode;
      // This test calls XBuild.Run directly, so timestamp and flowId stay in the text, and the
      // [^\n]* in each pattern skips them up to the end of the line.
      string output = XBuild.Run("ToolOutput.proj", null, out exitCode);

      Assert.Equal(0, exitCode);
      // Each plain line must be followed on the very next line by the build number that came after
      // it.
      Assert.Matches("##synelio\\[message text='Tests passed: 3' status='NORMAL'[^\\n]*\\n##synelio\\[buildNumber number='2.0'\\]", output);
      Assert.Matches("##synelio\\[message text='Tests passed: 4' status='NORMAL'[^\\n]*\\n##synelio\\[buildNumber number='2.1'\\]", output);
    }

    [Fact]
    public void EachTaskWritesItsServiceMessage()
    {
      int exitCode;
      // With the default targets of Tasks.proj, the artifact and import paths are expected as
      // absolute paths under XBuild.Root, in exactly this order.
      string output = Build("Tasks.proj", null, out exitCode);

      Assert.Equal(0, exitCode);
      Assert.Contains(string.Join("\n",
        "##synelio[buildNumber number='1.2.3']",
        "##synelio[publishArtifacts path='" + XBuild.Root + "/tests/MSBuild/Tasks.proj']",
        "##synelio[buildStatus status='FAILURE' text='tests failed']",
        "##synelio[buildStatisticValue key='Coverage' value='42']",
        "##synelio[progressMessage text='halfway' status='NORMAL']",
        "##synelio[importData type='mstest' path='" + XBuild.Root + "/tests/MSBuild/results.trx']"), output);
      Assert.DoesNotContain("Failed to process", output);
      // SyneLioContainerTest: the task container's flow ids come from the task, not the agent
      Assert.DoesNotContain("AgentFlowAwareFlowIdGeneratorImpl", output);
    }

    [Fact]
    public void AnUnknownStatusFailsTheTaskWithTheAcceptedNames()
    {
      int exitCode;
      string output = Build("Tasks.proj", null, out exitCode, "BadStatus");

      Assert.NotEqual(0, exitCode);
      // Inside a service-message value a quote is written |', so the text reads Status value
      // 'done', and no build status may be written afterwards.
      Assert.Contains("Tasks.proj Failed to parse Status value |'done|', possible variants are: SUCCESS, FAILURE, NEEDS_ADDITIONAL_LOGS' status='FAILURE']", output);
      Assert.DoesNotContain("##synelio[buildStatus", output);
    }

    [Fact]
    public void NUnitSyneLioRunsTheLauncherInsideTheTaskBlockAndFailsOnAFailedTest()
    {
      int exitCode;
      string output = Build("NUnit.proj", "showBlocks.properties", out exitCode);

      Assert.NotEqual(0, exitCode);
      int task = output.IndexOf("##synelio[blockOpened name='NUnitSyneLio' blockType='TARGET_NODE']");
      int suite = output.IndexOf("##synelio[testSuiteStarted name='NUnitSample.dll']");
      int close = output.IndexOf("##synelio[blockClosed name='NUnitSyneLio' blockType='TARGET_NODE']");
      // The suite must start after the NUnitSyneLio block opens and before it closes; output is
      // passed as the assert's message so that a failing run shows it.
      Assert.True(task >= 0 && task < suite && suite < close, output);
      Assert.Contains("##synelio[testFinished name='NUnitSample.SampleFixture.Passes'", output);
      Assert.Contains("##synelio[testFailed name='NUnitSample.SampleFixture.Fails' message='Test(s) failed.   two and two", output);
      Assert.Contains("##synelio[testIgnored name='NUnitSample.SampleFixture.Ignored' message='not ready yet']", output);
      // The failed launcher run is reported as a FAILURE message naming the launcher's "@@"
      // command line and exit code 1.
      Assert.Matches("##synelio\\[message text='[^']*NUnit.proj [^']*JetBrains.BuildServer.NUnitLauncher.exe @@ [^']* exited with code 1.' status='FAILURE'\\]", output);
    }

    [Fact]
    public void TheNUnitTaskWarnsOfTheAttributesItIgnoresAndRunsTheRest()
    {
      int exitCode;
      // Only the NUnitTask target runs; the build must succeed, with Passes finished and no trace
      // of Fails.
      string output = Build("NUnit.proj", null, out exitCode, "NUnitTask");

      Assert.Equal(0, exitCode);
      Assert.Contains("NUnit.proj Value from NUnit task attribute Fixture has been ignored because SyneLio NUnit task is used' status='WARNING']", output);
      // ToolPath is ignored without a warning (a plain message, below xbuild's verbosity)
      Assert.DoesNotContain("attribute ToolPath", output);
      Assert.Contains("##synelio[testFinished name='NUnitSample.SampleFixture.Passes'", output);
      Assert.DoesNotContain("NUnitSample.SampleFixture.Fails", output);
    }
  }
}
