/*
 * Runs the nunit-console from /usr/lib/nunit under Mono, with MONO_GAC_PREFIX pointing at
 * bin/nunit-gac, on the NUnitSample assembly. It checks that the SyneLio addin reports the run as
 * ##synelio lines.
 */
using Xunit;

namespace Plugins.Tests
{
  public class NUnitAddinTests
  {
    [Fact]
    public void DebiansNUnitConsoleReportsTheRunThroughTheAddin()
    {
      string output;
      var code = Programs.RunWith("MONO_GAC_PREFIX", Programs.Path("bin/nunit-gac"), "/usr/lib/nunit/nunit-console.exe",
        out output, "-nologo", "-nodots", "-noresult", Programs.Path("tests/NUnitSample/bin/NUnitSample.dll"));
      // The expected exit code 1 goes with the sample's failing test, and "|n" in a value stands
      // for an escaped line break.
      Assert.Equal(1, code);
      Assert.Contains("SyneLio addin installed", output);
      Assert.Contains("##synelio[testSuiteStarted name='NUnitSample.dll'", output);
      Assert.Contains("##synelio[testFailed name='NUnitSample.SampleFixture.Fails' message='  two and two|n", output);
      Assert.Contains("##synelio[testIgnored name='NUnitSample.SampleFixture.Ignored' message='not ready yet'", output);
      Assert.Contains("##synelio[testStdOut name='NUnitSample.SampleFixture.Passes' out='output of a passing test|n'", output);
      Assert.Contains("##synelio[testFinished name='NUnitSample.SampleFixture.Passes'", output);
    }
  }
}
