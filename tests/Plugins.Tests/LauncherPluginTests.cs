/*
 * Runs the NUnit launcher with plug-ins other than NUnit 2.6 on the programs in tests/PluginsData
 * and bin, and checks exit codes and printed lines. Most tests use the "@@" arguments-file form;
 * the in-process MSTest test uses the positional form.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Plugins.Tests
{
  /// <summary>
  /// The launcher (016) with the plug-ins of 047, 028, 007 and 044, each on input made for it.
  /// </summary>
  public class LauncherPluginTests
  {
    private const string Launcher = "bin/JetBrains.BuildServer.NUnitLauncher.exe";
    private const string Data = "tests/PluginsData/bin/PluginsData.exe";

    [Fact]
    public void GenericProcessRunsTheExecutableFromTheArgumentsFile()
    {
      var file = Programs.ArgumentsFile("GenericProcess",
        "<generic-process bitness=\"MSIL\" runtime=\"Default\"><path>" + Data +
        "</path><commandline>3\n\n  hello world \n</commandline></generic-process>");
      string output;
      // The command line "3", an empty line and "  hello world " is expected to print 3|hello
      // world and give exit code 3: the empty line is dropped and each line is trimmed.
      Assert.Equal(3, Programs.Run(Launcher, out output, "@@", file));
      Assert.Contains("PluginsData args: 3|hello world", output);
    }

    [Fact]
    public void GenericProcessTakesTheImplicitFormFromBuildParameters()
    {
      string output;
      var properties = Path.GetTempFileName();
      // In the properties file, \\n is a literal backslash-n, which the asserts expect to split
      // the extra command line into 4 and implicit.
      File.WriteAllText(properties, "dotNetTestRunner.Type=GenericProcess\nproc_path=" + Data +
        "\nproc_bit=x64\nproc_runtime_version=v4.0\nproc_additional_commandline=4\\nimplicit\n");
      // #SyneLioImplicit takes the whole configuration from these build parameters instead of from
      // an arguments file.
      var code = Programs.RunWith("SYNELIO_BUILD_PROPERTIES_FILE", properties, Launcher, out output, "#SyneLioImplicit");
      Assert.Equal(4, code);
      Assert.Contains("PluginsData args: 4|implicit", output);
    }

    [Fact]
    public void GenericProcessWithoutTheExecutableReportsABuildProblem()
    {
      var file = Programs.ArgumentsFile("GenericProcess", "<generic-process><path>no/such.exe</path></generic-process>");
      string output;
      Assert.Equal(255, Programs.Run(Launcher, out output, "@@", file));
      // Exit code 255 is expected, and the reported problem names the missing file by its resolved
      // path.
      Assert.Contains("##synelio[buildProblem description='Failed to find executable file at " + Programs.Path("no/such.exe"), output);
    }

    [Fact]
    public void MSpecRunsTheSpecRunnerOnTheIncludedAssembliesWithTheTagFilters()
    {
      // Every .exe under tests/PluginsData/bin is included except mspec.exe, and specs tagged slow
      // are left out, as the missing empty-list spec shows.
      var file = Programs.ArgumentsFile("MSpec",
        "<mspec bitness=\"MSIL\" runtime=\"Default\"><path>bin</path><assembly-include>tests/PluginsData/bin/*.exe\n</assembly-include>" +
        "<assembly-exclude>tests/PluginsData/bin/mspec.exe</assembly-exclude><spec-exclude>slow</spec-exclude></mspec>");
      string output;
      Assert.Equal(0, Programs.Run(Launcher, out output, "@@", file));
      Assert.Contains("Passed PluginsData.when_a_word_is_reversed", output);
      Assert.DoesNotContain("when_a_list_is_empty", output);
    }

    [Fact]
    public void MSTestExeRunsTheTestRunnerAndImportsItsResultFile()
    {
      // GetTempFileName creates its own file, but adding .trx to its name gives a new path for the
      // result file.
      var results = Path.GetTempFileName() + ".trx";
      var file = Programs.ArgumentsFile("MSTestExe",
        "<mstest-exe><path>bin/mstest.exe</path><result-file>" + results + "</result-file>" +
        "<assemblies-list-include>" + Data + "</assemblies-list-include></mstest-exe>");
      string output;
      Assert.Equal(1, Programs.Run(Launcher, out output, "@@", file));
      Assert.Contains("##synelio[importData type='mstest' path='" + results + "'", output);
      var trx = new XmlDocument();
      trx.Load(results);
      // The result file is read back as XML and must hold 2 test results.
      Assert.Equal(2, trx.GetElementsByTagName("UnitTestResult").Count);
    }

    [Fact]
    public void MSTestInProcessStopsWithoutTheIDEsCommandLineAssembly()
    {
      string output;
      // In the positional form, the in-process runner is expected to exit with 1 and report an
      // internal error, because the IDE's command-line assembly is not found.
      Assert.Equal(1, Programs.Run(Launcher, out output, "v4.0", "MSIL", "mstest", "/mstestlocation:bin", "/testcontainer:" + Data));
      Assert.Contains("##synelio[message text='MSTest test runner failed with internal error' errorDetails='System.IO.FileNotFoundException", output);
      Assert.Contains("Microsoft.VisualStudio.QualityTools.CommandLine", output);
    }

    [Fact]
    public void NUnitAutoFindsNoSelectorForNUnit26AndReportsIt()
    {
      var file = Programs.ArgumentsFile("NUnit-Auto",
        "<nunit><tests><test><assemblies><assembly>" + Programs.Path("tests/NUnitSample/bin/NUnitSample.dll") +
        "</assembly></assemblies></test></tests></nunit>");
      string output;
      Assert.Equal(255, Programs.Run(Launcher, out output, "@@", file));
      // Under the NUnit-Auto plug-in, the NUnit 2.6 sample ends in a build problem with exit code
      // 255.
      Assert.Contains("##synelio[buildProblem description='Failed to start tests. Failed to find comatible test runner.", output);
    }
  }
}
