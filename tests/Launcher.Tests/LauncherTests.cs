/*
 * Runs the NUnit launcher under Mono from the solution root on the NUnit 2.6 sample and checks the
 * service messages it prints and its exit code. It covers both call forms: "@@" with an arguments
 * file, and the positional form of runtime, platform, plug-in, assembly and options. Every test
 * goes through RunWith, which starts the process, reads all of its standard output and returns the
 * exit code. Relative paths resolve against Root, which FindRoot finds once by climbing to the
 * folder that holds Program.sln.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Launcher.Tests
{
  /// <summary>
  /// Starts bin/JetBrains.BuildServer.NUnitLauncher.exe under Mono on the NUnit 2.6 sample
  /// (a passing, a failing and an ignored test) and reads the service messages it writes.
  /// </summary>
  public class LauncherTests
  {
    private static readonly string Root = FindRoot();
    /// <summary>
    /// Static initializers run in textual order, so Root is set before Sample combines it.
    /// </summary>
    private static readonly string Sample = Path.Combine(Root, "tests/NUnitSample/bin/NUnitSample.dll");
    private const string LAUNCHER = "bin/JetBrains.BuildServer.NUnitLauncher.exe";

    [Fact]
    public void ArgumentsFileRunsTheSampleAndReportsEachTest()
    {
      // GetTempFileName creates an empty file, and the whole arguments document is written over it
      // with the sample's absolute path as its only assembly.
      var file = Path.GetTempFileName();
      File.WriteAllText(file,
        "<args platform-type=\"MSIL\" platform-version=\"Default\" halt-on-error=\"true\" halt-on-failure-at-end=\"true\">" +
        "<plugins><plugin name=\"NUnit-2.6.0\"><args><nunit><tests><test><assemblies><assembly>" + Sample +
        "</assembly></assemblies></test></tests></nunit></args></plugin></plugins></args>");
      string output;
      // Exit code 1 is expected because the sample's Fails test runs and fails.
      Assert.Equal(1, Run(LAUNCHER, out output, "@@", file));

      Assert.Contains("##synelio[testSuiteStarted name='NUnitSample.dll'", output);
      foreach (var test in new[] {"Passes", "Fails", "Ignored"})
      {
        Assert.Contains("##synelio[testStarted name='NUnitSample.SampleFixture." + test + "'", output);
        Assert.Contains("##synelio[testFinished name='NUnitSample.SampleFixture." + test + "'", output);
      }
      // The failure message must hold the sample's assert text and the details a stack frame of
      // Fails; [^'] keeps each part of the match inside one quoted value.
      Assert.Matches("##synelio\\[testFailed name='NUnitSample.SampleFixture.Fails' message='[^']*two and two[^']*' details='[^']*at NUnitSample.SampleFixture.Fails", output);
      Assert.Contains("##synelio[testIgnored name='NUnitSample.SampleFixture.Ignored' message='not ready yet'", output);
      Assert.Contains("##synelio[testSuiteFinished name='NUnitSample.dll'", output);
      Assert.DoesNotContain("testFailed name='NUnitSample.SampleFixture.Passes'", output);
    }

    [Fact]
    public void PositionalArgumentsReachTheNUnitPlugin()
    {
      string output;
      Assert.Equal(1, Run(LAUNCHER, out output, "v4.0", "MSIL", "NUnit-2.6.0", "tests/NUnitSample/bin/NUnitSample.dll"));

      Assert.Contains("##synelio[testFailed name='NUnitSample.SampleFixture.Fails'", output);
      Assert.Contains("##synelio[testIgnored name='NUnitSample.SampleFixture.Ignored' message='not ready yet'", output);
      Assert.Contains("##synelio[testSuiteFinished name='NUnitSample.dll'", output);
    }

    [Fact]
    public void ExcludedCategoryIsNotRun()
    {
      string output;
      // Fails carries category Failing, so excluding that category leaves no failing test and exit
      // code 0, and the name Fails must not appear at all.
      Assert.Equal(0, Run(LAUNCHER, out output, "v4.0", "MSIL", "NUnit-2.6.0", Sample, "/category-exclude:Failing"));
      Assert.Contains("##synelio[testFinished name='NUnitSample.SampleFixture.Passes'", output);
      Assert.DoesNotContain("NUnitSample.SampleFixture.Fails", output);
    }

    [Fact]
    public void RecentlyFailedFixtureRunsFirstAndOnlyOnce()
    {
      var names = Path.GetTempFileName();
      File.WriteAllText(names, "NUnitSample.SampleFixture\n");
      var properties = Path.GetTempFileName();
      // The build properties ask for recently failed tests first and point at the names file,
      // which lists the whole fixture.
      File.WriteAllText(properties, "synelio.tests.runRiskGroupTestsFirst=recentlyFailed\nsynelio.tests.recentlyFailedTests.file=" + names + "\n");
      string output;
      Assert.Equal(1, RunWith(properties, LAUNCHER, out output, "v4.0", "MSIL", "NUnit-2.6.0", Sample));

      var phase1 = output.IndexOf("Phase 1: Running selected tests.");
      var phase2 = output.IndexOf("Phase 2: Running the rest of the tests.");
      var started = output.IndexOf("testStarted name='NUnitSample.SampleFixture.Passes'");
      // Passes must start after the Phase 1 banner and before the Phase 2 one; since started >
      // phase1 >= 0, phase2 must be present as well.
      Assert.True(phase1 >= 0 && phase1 < started && started < phase2);
      // IndexOf equal to LastIndexOf means Passes starts only once, so phase 2 does not run it
      // again.
      Assert.Equal(started, output.LastIndexOf("testStarted name='NUnitSample.SampleFixture.Passes'"));
    }

    [Fact]
    public void MissingAssemblyEndsWithMinus11()
    {
      string output;
      // Exit codes reach the parent as one byte, so -11 arrives as 245; tests/none.dll does not
      // exist, which leaves no assembly to run.
      Assert.Equal(-11 & 0xFF, Run(LAUNCHER, out output, "v4.0", "MSIL", "NUnit-2.6.0", "tests/none.dll"));
      Assert.Contains("message text='The list of assemblies to run tests on is empty' status='WARNING'", output);
    }

    [Fact]
    public void MissingArgumentsFilePrintsUsageAndEndsWithMinus1()
    {
      string output;
      // Here -1 arrives as 255, and the usage text that is printed lists the NUnit 2.6 plug-in.
      Assert.Equal(-1 & 0xFF, Run(LAUNCHER, out output, "@@", "tests/none.xml"));
      Assert.Contains("does not exists", output);
      Assert.Contains("Plugin NUnit-2.6.0:", output);
    }

    [Fact]
    public void BootstrapLabelHasNoPluginHere()
    {
      string output;
      Assert.Equal(-1 & 0xFF, Run("bin/JetBrains.SyneLio.NUnitBootstrap.Backward.exe", out output, Sample));
      Assert.Contains("Failed to find ITestRunner instance. No runner found.", output);
    }

    private static int Run(string exe, out string output, params string[] args)
    {
      return RunWith(null, exe, out output, args);
    }

    /// <summary>
    /// With a build properties file: the agent's build parameters the plug-in reads.
    /// </summary>
    private static int RunWith(string buildProperties, string exe, out string output, params string[] args)
    {
      // Each argument is wrapped in double quotes so that a path with spaces stays one argument;
      // for example, "@@" and "/tmp/a" follow the quoted executable as "@@" "/tmp/a".
      var info = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"");
      info.UseShellExecute = false;
      if (buildProperties != null)
        info.EnvironmentVariables["SYNELIO_BUILD_PROPERTIES_FILE"] = buildProperties;
      info.RedirectStandardOutput = true;
      info.WorkingDirectory = Root;
      using (var process = Process.Start(info))
      {
        // Standard output is read to its end before waiting, so a full pipe cannot stall the child
        // while the parent waits; standard error is not redirected.
        output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    private static string FindRoot()
    {
      var dir = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(Path.Combine(dir, "Program.sln")))
        dir = Path.GetDirectoryName(dir.TrimEnd('/'));
      return dir;
    }
  }
}
