using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.SyneLio.RsIntegration;
using JetBrains.SyneLio.RsIntegration.PluginDescriptors;
using JetBrains.VsIntegration.Application;
using Xunit;

namespace RsIntegration.Tests
{
  /// <summary>
  /// The integration with the other IDE product in the stand-in Visual Studio: the host (beside the tests) loads the
  /// product's package (stubs/OtherIdeProduct, or one of another version), the tests' package with <see cref="Jobs"/>
  /// and the add-in's package, and opens a solution of one C# test class. What the host writes and the platform logs
  /// are checked.
  /// </summary>
  public class RsIntegrationTests
  {
    private const string Product = "/Package:JetBrains.ReSharper.UnitTestFramework.dll|OtherIdeProduct.OtherIdeProductPackage";
    private const string OtherVersion = "/Package:RsIntegration.Tests.dll|RsIntegration.Tests.OtherVersionPackage";

    /// <summary>
    /// With its default mode, Lazy runs the host once even when facts read it in parallel, and a
    /// run that throws fails every fact that reads it with that same exception.
    /// </summary>
    private static readonly Lazy<Tuple<string[], string[]>> ourRun = new Lazy<Tuple<string[], string[]>>(() => RunHost(Product));
    private static readonly Lazy<Tuple<string[], string[]>> ourOtherVersionRun = new Lazy<Tuple<string[], string[]>>(() => RunHost(OtherVersion));

    private static Tuple<string[], string[]> RunHost(string productPackage)
    {
      var dir = Path.GetDirectoryName(new Uri(typeof(RsIntegrationTests).Assembly.CodeBase).LocalPath);
      // A GUID-named folder per run keeps the two runs, and repeated runs, apart; the finally
      // below deletes it.
      var temp = Path.Combine(Path.GetTempPath(), "RsIntegration.Tests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(temp, "Calc"));
      File.WriteAllText(Path.Combine(temp, "Calc.sln"), "Microsoft Visual Studio Solution File, Format Version 12.00\nGlobal\nEndGlobal\n");
      File.WriteAllText(Path.Combine(temp, "Calc", "CalcTests.cs"),
        "using NUnit.Framework;\n\nnamespace Calc.Tests\n{\n  [TestFixture]\n  public class CalcTests\n  {\n" +
        "    [Test]\n    public void Adds() { Assert.AreEqual(4, 2 + 2); }\n\n" +
        "    [Test, Category(\"slow\")]\n    public void Subtracts() { Assert.AreEqual(0, 2 - 2); }\n\n" +
        "    public void Helper() { }\n  }\n}\n");
      var logFile = Path.Combine(temp, "synelio.log");
      // The host gets the add-in's package assembly and type, the chosen product package, the
      // tests' package, the solution, and the log file that the facts read back.
      var args = new[] {"VisualStudioHost.exe", "JetBrains.SyneLio.VsPackage.dll", "JetBrains.SyneLio.Product.VisualStudio.Customization.SyneLioVsPackage",
        productPackage, "/Package:RsIntegration.Tests.dll|RsIntegration.Tests.JobsPackage", Path.Combine(temp, "Calc.sln"), "/MessageLoop:20",
        "/SyneLio.LogFile:" + logFile};
      // The redirected output is what Jobs writes with Console.WriteLine.
      var start = new ProcessStartInfo("mono", string.Join(" ", args)) {WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true};
      // the add-in's settings (the integration's stored Enabled among them) and per-user state of this run only
      start.EnvironmentVariables["XDG_CONFIG_HOME"] = temp;
      start.EnvironmentVariables["HOME"] = temp;
      try
      {
        using (var process = Process.Start(start))
        {
          // Output is read asynchronously before the wait, so a host that fills the pipe cannot
          // stall while the test waits for it to exit.
          var read = process.StandardOutput.ReadToEndAsync();
          // 300000 ms is five minutes.
          bool ended = process.WaitForExit(300000);
          // a host that hangs is ended, so that its test fails instead of waiting for it
          if (!ended)
            process.Kill();
          // Read only after the exit or kill; Result returns once the stream has closed.
          var output = read.Result;
          Assert.True(ended, "The host did not end:\n" + output);
          Assert.True(process.ExitCode == 0, "The host ended with " + process.ExitCode + ":\n" + output);
          // For a line holding ": Thread:", this keeps only what follows the first ": " after that
          // marker, so the facts compare message text alone; for example "x: Thread:7: msg"
          // becomes "msg". Other lines are kept whole.
          var log = File.ReadAllLines(logFile).Select(line => line.Contains(": Thread:") ? line.Substring(line.IndexOf(": ", line.IndexOf(": Thread:") + 2) + 2) : line);
          // Splitting on '\n' and trimming any trailing '\r' lets the facts match whole lines
          // under either line ending.
          return Tuple.Create(output.Split('\n').Select(line => line.TrimEnd('\r')).ToArray(), log.ToArray());
        }
      }
      finally
      {
        // Runs after the using block has disposed the process, whether the run passed or failed.
        Directory.Delete(temp, true);
      }
    }

    [Fact]
    public void TheManagerDetectsTheProductAndInstallsThePluginForItsVersion()
    {
      var log = ourRun.Value.Item2;
      // Array.IndexOf gives -1 for a missing line, so detected >= 0 together with the strict chain
      // proves that all three lines exist in this order.
      int detected = Array.IndexOf(log, "[ReSharper plugin manager] ReSharper was detected. Version: 7.1.0.0;");
      int loading = Array.IndexOf(log, "[ReSharper plugin manager] Loading suitable plugin 'SyneLio plug-in for ReSharper 7.1'");
      int installed = Array.IndexOf(log, "[ReSharper plugin manager] No errros while installing SyneLio plug-in for ReSharper 7.1.");
      Assert.True(detected >= 0 && detected < loading && loading < installed, string.Join("\n", log));
      // An empty error and enabled True mean the plug-in loaded cleanly.
      Assert.Contains("[jobs] detected: 7.1.0.0, plug-in: SyneLio plug-in for ReSharper 7.1, error: , enabled: True", ourRun.Value.Item1);
    }

    [Fact]
    public void AProductOfAnotherVersionGetsNoPluginAndTheIntegrationSaysSo()
    {
      var host = ourOtherVersionRun.Value.Item1;
      Assert.Contains("[ReSharper plugin manager] No suitable plugin", ourOtherVersionRun.Value.Item2);
      Assert.Contains("[jobs] detected: 8.0.0.0, plug-in: , error: , enabled: False", host);
      // Jobs.Run catches whatever GetNavigationPoints or RunTests throws and writes its type name
      // and message.
      Assert.Contains("[jobs] JetPluginException: ReSharper integration is not enabled.", host);
      // With no plug-in, the options page shows the incompatibility text in place of the loaded
      // plug-in.
      Assert.Contains("[options] RichTextLabel: SyneLio Addin is not compatible with this version of ReSharper.", host);
      Assert.Contains("[options] RichTextLabel: The compatible ReSharper versions: 5.0, 5.1, 6.0, 6.1, 7.0, 7.1", host);
    }

    [Fact]
    public void ATestsNavigationPointIsItsMethodInTheSolutionsFile()
    {
      // Adds must yield exactly one navigation point.
      Assert.Single(ourRun.Value.Item1, line => line.StartsWith("[jobs] navigation point:"));
      Assert.Contains("[jobs] navigation point: Adds in CalcTests.cs:9", ourRun.Value.Item1);
      Assert.Contains(ourRun.Value.Item2, line => line.StartsWith("[Navigation] 'Navigation': ") && line.EndsWith("/Calc/CalcTests.cs at offset 119 (line 9), focused"));
    }

    [Fact]
    public void RunningTestsHandsThemToTheProductsRunnerOnce()
    {
      var log = ourRun.Value.Item2;
      // Only the product runner's lines are kept, in log order.
      var runs = log.Where(line => line.StartsWith("[Unit test host Process]")).ToArray();
      // Jobs asks to run Adds, Subtracts, Adds; the runner must get two tests, Adds before
      // Subtracts, each once.
      Assert.Equal(new[]
      {
        "[Unit test host Process] running 2 test(s) of the session 'Unit Test Session'",
        "[Unit test host Process] run Calc.Tests.CalcTests.Adds",
        "[Unit test host Process] run Calc.Tests.CalcTests.Subtracts",
      }, runs);
    }

    [Fact]
    public void TheOptionsPageShowsTheLoadedPlugin()
    {
      var page = ourRun.Value.Item1.Where(line => line.StartsWith("[options]")).ToArray();
      // This is the exact, ordered list of visible controls with non-empty text, walked depth
      // first by TestWindows.AllControls; an added, removed or reordered control fails the fact.
      Assert.Equal(new[]
      {
        "[options] RichTextLabel: ReSharper Integration",
        "[options] CheckBox: Enable ReSharper integration",
        "[options] RichTextLabel: Detected Contoso ReSharper version: 7.1.0.0",
        "[options] RichTextLabel: Loaded plug-in: SyneLio plug-in for ReSharper 7.1",
        "[options] Button: OK",
        "[options] Button: Cancel",
      }, page);
    }

    /// <summary>
    /// Hands out no service for any query, so the descriptors can be built without a host.
    /// </summary>
    private class NoServices : Microsoft.VisualStudio.OLE.Interop.IServiceProvider
    {
      public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
      {
        ppvObject = IntPtr.Zero;
        return -2147467262;
      }
    }

    [Fact]
    public void EachDescriptorTakesOneMinorVersion()
    {
      var provider = new RawVsServiceProvider(new NoServices());
      var descriptors = new RsPluginDescriptorBase[]
      {
        new Rs50PluginDescriptor(provider, null), new Rs51PluginDescriptor(provider, null), new Rs60PluginDescriptor(provider, null),
        new Rs61PluginDescriptor(provider, null), new Rs70PluginDescriptor(provider, null), new Rs71PluginDescriptor(provider, null),
      };
      // SingleOrDefault gives null when no descriptor supports the version and throws when two do,
      // so overlapping ranges fail the fact.
      Func<Version, string> pick = version => descriptors.Where(d => d.SupportsProductVersion(version)).Select(d => d.Name).SingleOrDefault();
      // Build and revision do not change the pick: 7.1.1000.7 still falls to the 7.1 descriptor.
      Assert.Equal("SyneLio plug-in for ReSharper 7.1", pick(new Version(7, 1, 1000, 7)));
      Assert.Equal("SyneLio plug-in for ReSharper 7.0", pick(new Version(7, 0)));
      // No descriptor takes 7.2.
      Assert.Null(pick(new Version(7, 2)));
      // Each descriptor must accept the version it reports as supported.
      Assert.All(descriptors, d => Assert.True(d.SupportsProductVersion(d.SupportedProductVersion), d.Name));
    }
  }
}
