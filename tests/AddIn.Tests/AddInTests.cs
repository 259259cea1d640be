using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.SyneLio.Product.VisualStudio.Customization;
using JetBrains.SyneLio.VsPackage;
using JetBrains.VsIntegration.ActionManagement;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace AddIn.Tests
{
  /// <summary>
  /// The add-in as the IDE starts it: the stand-in Visual Studio (stubs/VisualStudioHost, beside the tests) creates the
  /// product package SyneLioVsPackage from its assembly in a process of its own, sites it, lets it run and closes it. What
  /// the host logs on standard output and what the platform writes to its log file (the package's /SyneLio.LogFile
  /// option) are checked.
  /// </summary>
  public class AddInTests
  {
    private const string PackageType = "JetBrains.SyneLio.Product.VisualStudio.Customization.SyneLioVsPackage";

    private static void RunHost(out string[] host, out string[] log, params string[] ideArgs)
    {
      var dir = Path.GetDirectoryName(new Uri(typeof(AddInTests).Assembly.CodeBase).LocalPath);
      var logFile = Path.Combine(Path.GetTempPath(), "AddIn.Tests." + Guid.NewGuid().ToString("N") + ".log");
      var args = new[] {"VisualStudioHost.exe", "JetBrains.SyneLio.VsPackage.dll", PackageType}.Concat(ideArgs).Concat(new[] {"/SyneLio.LogFile:" + logFile});
      var start = new ProcessStartInfo("mono", string.Join(" ", args))
      {
        WorkingDirectory = dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
      };
      // the add-in's settings and per-user state (Mono's registry below the home folder) of this run only
      var home = Directory.CreateDirectory(logFile + ".home").FullName;
      start.EnvironmentVariables["HOME"] = home;
      start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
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
          Assert.True(ended, "The host did not end:\n" + output);
          Assert.True(process.ExitCode == 0, "The host ended with " + process.ExitCode + ":\n" + output);
          host = output.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        }
        // the platform's lines: time, thread, text
        log = File.ReadAllLines(logFile).Select(line => line.Contains(": Thread:") ? line.Substring(line.IndexOf(": ", line.IndexOf(": Thread:") + 2) + 2) : line).ToArray();
      }
      finally
      {
        File.Delete(logFile);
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
    public void PackageStartsInTheHostAndComposesTheProduct()
    {
      string[] host, log;
      RunHost(out host, out log);
      // the package's own service: its editor factory is registered with the IDE once, and let go on Close
      int registered = IndexOf(host, "[VS] IVsRegisterEditors.RegisterEditor(JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory) = 0, rguidEditor: 5fe84212-70e6-5297-812f-381442670318, pdwCookie: 2");
      Assert.Single(host, line => line.Contains("IVsRegisterEditors.RegisterEditor("));
      int sited = IndexOf(host, "[VS] IVsPackage.SetSite = 0x00000000");
      IndexOf(host, "[VS] IVsPackage.QueryClose = 0x00000000, can close: True");
      int unregistered = IndexOf(host, "[VS] IVsRegisterEditors.UnregisterEditor(2) = 0");
      int closed = IndexOf(host, "[VS] IVsPackage.Close = 0x00000000");
      Assert.True(registered < sited && sited < unregistered && unregistered < closed);

      // the environment asks the start checks (time bomb among them), which let the product run; it is composed in the
      // IDE 11.0 configuration, with the TFS loader created on the add-in's IDE helper (it finds the TFS 11.0 libraries and
      // loads the TFS support JetBrains.SyneLio.VSTS.11.0), and ends
      int checks = IndexOf(log, "[ReportsProductsAllowedToRun] IProductCanBeStarted::JetEnvironment::IProductCanBeStarted[]++ ^: JetBrains.UI.License.UITimeBombComponent (ACK).");
      int toRun = IndexOf(log, "[RunsProducts] IApplicationDescriptor::RunsProducts::ProductsToRun++ 0^1: JetBrains.SyneLio.VsPackage.SyneLioApplicationDescriptor.");
      IndexOf(log, "[TFSExtensionLoader] Assembly Microsoft.TeamFoundation.Client, Version=11.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a was successfully found");
      int loader = IndexOf(log, "[TFSExtensionLoader] Everything was found; SyneLio.VSTS plug-in was loaded");
      Assert.DoesNotContain(log, line => line.Contains("[TFSExtensionLoader] Failed to load assembly"));
      int composed = Array.FindIndex(log, line => line.StartsWith("[RunningProducts] KeyValuePair`2::RunsProducts::ProductContainersComposed++ 0^1: “[JetBrains.SyneLio.VsPackage.SyneLioApplicationDescriptor, 'Product(SyneLio)'"));
      int ended = Array.FindIndex(log, line => line.StartsWith("[RunningProducts] KeyValuePair`2::RunsProducts::ProductContainersComposed-- 1v0: “[JetBrains.SyneLio.VsPackage.SyneLioApplicationDescriptor, 'Product(SyneLio)'"));
      Assert.Contains(log, line => line.StartsWith("SyneLio Add-in 7.1 Version=7.1.646.137, Built=") && line.EndsWith(", Configuration=VS1100"));
      Assert.True(checks < toRun && toRun < loader && loader < composed && composed < ended, string.Join("\n", log));
      // no component of the product is there twice (the package's own services are not also parts of the product)
      Assert.DoesNotContain(log, line => line.Contains("TypeComponent { VsCtoData"));
    }

    [Fact]
    public void TheIdeFindsTheAddInsCommitCommandEnabledOnlyWithASolutionOpen()
    {
      // the user's click on the changes view's Commit (the command table's 167): the IDE asks the package's command
      // target, whose action manager asks the action's handler; it is enabled when a solution is open
      var solution = Path.Combine(Path.GetTempPath(), "AddIn.Tests." + Guid.NewGuid().ToString("N") + ".sln");
      File.WriteAllText(solution, "Microsoft Visual Studio Solution File, Format Version 12.00\nGlobal\nEndGlobal\n");
      const string commit = "/Exec:{d65ae686-2ab7-4933-975d-db7d8e941491}:167";
      string[] host, log;
      RunHost(out host, out log, commit);
      IndexOf(host, "[VS] Command d65ae686-2ab7-4933-975d-db7d8e941491:167: QueryStatus = 0x00000000, flags OLECMDF_SUPPORTED");
      RunHost(out host, out log, solution, commit);
      File.Delete(solution);
      IndexOf(host, "[VS] Command d65ae686-2ab7-4933-975d-db7d8e941491:167: QueryStatus = 0x00000000, flags OLECMDF_SUPPORTED, OLECMDF_ENABLED");
    }

    [Fact]
    public void TheAboutCommandOpensTheAboutBox()
    {
      // the user's click on About (the command table's 28, the platform's action AboutBox): the modal About box shows the
      // product, its build and that it needs no licence; the user closes it after the IDE's loop time
      const string about = "[VS] Command d65ae686-2ab7-4933-975d-db7d8e941491:28: ";
      string[] host, log;
      RunHost(out host, out log, "/Exec:{d65ae686-2ab7-4933-975d-db7d8e941491}:28");
      int enabled = IndexOf(host, about + "QueryStatus = 0x00000000, flags OLECMDF_SUPPORTED, OLECMDF_ENABLED");
      int shown = Array.FindIndex(host, line => line.StartsWith("[VS] Modal window \"About JetBrains SyneLio\": JetBrains SyneLio Add-in 7.1 | Build 7.1.646.137 on ")
        && line.Contains(" | No license required | "));
      int executed = IndexOf(host, about + "Exec = 0x00000000");
      Assert.True(enabled < shown && shown < executed, string.Join("\n", host));
      // the platform's actions are declared: the handlers left unused are of actions the command table does not map
      var unused = log.Where(line => line.StartsWith("Unused action handlers for action '")).Select(line => line.Split('\'')[1]).ToList();
      Assert.NotEmpty(unused);
      Assert.All(unused, id => Assert.Null(((IVsCtoData) new VsCtoData()).TryGetVsCommandIDByActionID(id)));
    }

    [Fact]
    public void PackageFindsItsDescriptorByName()
    {
      // the package names its descriptor by the assembly-qualified name; created without a site, it has the descriptor
      // and answers the IDE's product information from it
      var package = new SyneLioVsPackage();
      Assert.IsType<SyneLioApplicationDescriptor>(package.ApplicationDescriptor);
      Assert.Equal("JetBrains.SyneLio.VsPackage, Version=7.1.646.137, Culture=neutral, PublicKeyToken=1010a0d8d6380325",
        package.ApplicationDescriptor.GetType().Assembly.FullName);
      var product = (IVsInstalledProduct) package;
      string name, details, id;
      uint icon;
      Assert.Equal(0, product.OfficialName(out name));
      Assert.Equal("JetBrains SyneLio Add-in 7.1", name);
      Assert.Equal(0, product.ProductDetails(out details));
      Assert.StartsWith("JetBrains SyneLio Add-in 7.1 package for Microsoft Visual Studio. For more information about SyneLio, visit http://www.vendor.example/synelio/. Copyright © 2007–", details);
      Assert.Equal(0, product.IdIcoLogoForAboutbox(out icon));
      Assert.Equal(241u, icon);
      // no host yet: the version string without a configuration
      Assert.Equal(0, product.ProductID(out id));
      Assert.StartsWith("build 7.1.646.137 on ", id);
      Assert.EndsWith(" [Not Loaded]", id);
    }

    [Fact]
    public void TfsLoaderLooksForTheTfsOfTheHostVersion()
    {
      // in the IDE 10.0 the loader looks for the TFS 10.0 client libraries. Mono's binder takes the 11.0 stand-ins beside
      // the host for them (it does not hold a strong name's version; the framework's binder would not), so the loader
      // then asks for the TFS support of 10.0, which is not there: it logs that, and the 11.0 one is not loaded
      string[] host, log;
      RunHost(out host, out log, "10.0.40219.1");
      Assert.Contains(log, line => line.StartsWith("SyneLio Add-in 7.1 Version=7.1.646.137, Built=") && line.EndsWith(", Configuration=VS1000"));
      foreach (var library in new[] {"Microsoft.TeamFoundation.Client", "Microsoft.TeamFoundation.Common", "Microsoft.TeamFoundation.VersionControl.Client",
        "Microsoft.TeamFoundation.VersionControl.Common", "Microsoft.TeamFoundation.WorkItemTracking.Client", "Microsoft.VisualStudio.TeamFoundation.VersionControl"})
        IndexOf(log, "[TFSExtensionLoader] Assembly " + library + ", Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a was successfully found");
      IndexOf(log, "[TFSExtensionLoader] Failed to load assembly from name: JetBrains.SyneLio.VSTS.10.0. Could not load the file 'JetBrains.SyneLio.VSTS.10.0'.");
      Assert.DoesNotContain(log, line => line.Contains("Version=11.0.0.0") || line.Contains("JetBrains.SyneLio.VSTS.11.0"));
    }
  }
}
