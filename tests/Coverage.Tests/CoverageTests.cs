using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.SyneLio.DotCoverPlugin;
using Xunit;

// the version the stand-in IDE reports for OtherVersionCoverageProduct, a version no plug-in descriptor supports
[assembly: AssemblyVersion("3.0.0.0")]

namespace Coverage.Tests
{
  /// <summary>
  /// The coverage product (stubs/CoverageProduct, version 2.2) of another version: this assembly's.
  /// </summary>
  [Guid("7FFD1A80-7A5A-49B2-A39B-491C750984FF")]
  internal class OtherVersionCoverageProduct : CoverageProduct.CoverageProductPackage
  {
  }

  /// <summary>
  /// The add-in's coverage integration in the stand-in Visual Studio, with the stand-in coverage product and the try
  /// (CoverageTryPackage) installed beside it; the host's output and the platform's log are checked, as in AddIn.Tests.
  /// </summary>
  public class CoverageTests
  {
    private const string Product = "/Package:CoverageProduct.dll|CoverageProduct.CoverageProductPackage";
    private const string Try = "/Package:Coverage.Tests.dll|Coverage.Tests.CoverageTryPackage";

    private static string[] RunHost(params string[] packages)
    {
      var dir = Path.GetDirectoryName(new Uri(typeof(CoverageTests).Assembly.CodeBase).LocalPath);
      var logFile = Path.GetTempFileName();
      // the IDE opens an empty solution: the add-in's integration managers are its components
      File.WriteAllText(logFile + ".sln", "Microsoft Visual Studio Solution File, Format Version 12.00\n");
      var args = new[] { "VisualStudioHost.exe", "JetBrains.SyneLio.VsPackage.dll", "JetBrains.SyneLio.Product.VisualStudio.Customization.SyneLioVsPackage" }
        .Concat(packages.Select(package => "\"" + package + "\"")).Concat(new[] { logFile + ".sln", "/MessageLoop:15", "/SyneLio.LogFile:" + logFile });
      var start = new ProcessStartInfo("mono", string.Join(" ", args)) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
      // the add-in keeps its settings (the integration's on/off among them) in the user's application data and its
      // per-user state below the home folder: fresh ones
      var appData = Directory.CreateDirectory(logFile + ".config").FullName;
      start.EnvironmentVariables["XDG_CONFIG_HOME"] = appData;
      start.EnvironmentVariables["HOME"] = appData;
      try
      {
        using (var process = Process.Start(start))
        {
          var read = process.StandardOutput.ReadToEndAsync();
          bool ended = process.WaitForExit(300000);
          // a host that hangs is ended, so that its test fails instead of waiting for it
          if (!ended)
            process.Kill();
          var output = read.Result;
          Assert.True(ended && process.ExitCode == 0, output);
          return output.Split('\n').Concat(File.ReadAllLines(logFile)).ToArray();
        }
      }
      finally
      {
        File.Delete(logFile);
        File.Delete(logFile + ".sln");
        Directory.Delete(appData, true);
      }
    }

    private static void AssertSaid(string[] lines, string text)
    {
      Assert.True(lines.Any(line => line.EndsWith(text)), "Not said: " + text + "\n" + string.Join("\n", lines));
    }

    [Fact]
    public void PluginForTheProductsVersionIsInstalledOpensASnapshotAndShowsOnThePage()
    {
      var lines = RunHost(Product, Try);
      AssertSaid(lines, "[DotCover plugin manager] DotCover was detected. Version: 2.2.0.0;");
      AssertSaid(lines, "[DotCover plugin manager] No errros while installing SyneLio plug-in for dotCover 2.2.");
      AssertSaid(lines, "[SyneLio.DotCoverFacade] DotCover plugin succesfully installed.");
      AssertSaid(lines, "[try] DotCover 2.2.0.0: plug-in SyneLio plug-in for dotCover 2.2, enabled True");
      AssertSaid(lines, ": 2 files, 1 file name mappers");
      AssertSaid(lines, "[try] " + CoverageTryPackage.LocalFile + " is /agent/work/1f2e/src/App/Program.cs in the snapshot");
      AssertSaid(lines, "[try] page DotCoverIntegrationOptionsPage: Enable DotCover integration | Detected Contoso DotCover version: 2.2.0.0 | Loaded plug-in: SyneLio plug-in for dotCover 2.2 | Store snapshots in | " + Path.GetTempPath() + " | Browse...");
    }

    [Fact]
    public void UnsupportedVersionGetsNoPluginAndThePageSaysSo()
    {
      var lines = RunHost("/Package:Coverage.Tests.dll|Coverage.Tests.OtherVersionCoverageProduct", Try);
      AssertSaid(lines, "[DotCover plugin manager] DotCover was detected. Version: 3.0.0.0;");
      AssertSaid(lines, "[DotCover plugin manager] No suitable plugin");
      AssertSaid(lines, "[try] DotCover 3.0.0.0: plug-in none, enabled False");
      AssertSaid(lines, "[try] page DotCoverIntegrationOptionsPage: Detected Contoso DotCover version: 3.0.0.0 | SyneLio Addin is not compatible with this version of DotCover. | The compatible DotCover versions: 1.1, 1.2, 2.0, 2.1, 2.2");
    }

    /// <summary>
    /// A local file maps to the snapshot's file of the same name (any case) that shares the longest tail of its path;
    /// none shares a tail: no mapping.
    /// </summary>
    [Fact]
    public void LocalPathMapsToTheSnapshotFileWithTheLongestCommonTail()
    {
      var mapper = new LocalToSnapshotFileNameMapper(new[] { "/agent/Lib/Program.cs", "/agent/src/App/PROGRAM.CS", "/agent/App/Program.cs" });
      Assert.Equal("/agent/src/App/PROGRAM.CS", mapper.MapFileName("/home/src/App/Program.cs"));
      Assert.Null(mapper.MapFileName("/home/src/App/Main.cs"));
    }
  }
}
