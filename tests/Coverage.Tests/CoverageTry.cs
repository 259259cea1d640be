using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.dotCover.SyneLioMediator;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.DotCoverIntegration;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Coverage.Tests
{
  /// <summary>
  /// The try, a package the stand-in IDE installs beside the add-in: once the add-in's product has composed and the
  /// solution the IDE opened is there (and with it the coverage integration's manager), it opens a snapshot through the
  /// manager, when a plug-in was installed, and asks the coverage product for a local file's name in it; with a display
  /// it opens the integration's page in the WinForms options dialog (and takes a screenshot to the file that
  /// COVERAGE_TRY_SCREENSHOT names, if set: for tries). It tells on standard output ("[try] ...").
  /// </summary>
  [Guid("2E0B6C41-95D7-4F3A-8C1E-7A6D5B4C3F29")]
  internal class CoverageTryPackage : TestPackage
  {
    public const string Snapshot = "/agent/work/1f2e/src/App/Program.cs\n/agent/work/1f2e/src/Lib/Program.cs\n";
    public const string LocalFile = "/home/dev/src/App/Program.cs";

    private readonly LifetimeDefinition myLifetime = Lifetimes.Define(EternalLifetime.Instance, "CoverageTry");

    public override int SetSite(IServiceProvider psp)
    {
      // queued for the IDE's message loop: the add-in's package, sited after this one, starts the environment's products
      ReentrancyGuard.Current.Queue("CoverageTry", () =>
        JetVisualStudioHost.GetOrCreateHost(psp).Environment.Container.GetComponent<RunningProducts>().ProductContainersComposed.ForEachItem(
          myLifetime.Lifetime, (lifetime, product) => Logger.Catch(() => Run(lifetime, product.Value))));
      return 0;
    }

    private static void Run(Lifetime lifetime, IComponentContainer container)
    {
      container.GetComponent<SolutionsManager>().Solutions.View(lifetime, (solutionLifetime, solution) => Logger.Catch(() => Try(solutionLifetime, container, solution)));
    }

    private static void Try(Lifetime lifetime, IComponentContainer container, ISolution solution)
    {
      var manager = solution.GetComponent<IDotCoverIntegrationManager>();
      Console.WriteLine("[try] {0} {1}: plug-in {2}, enabled {3}", manager.TargetProductName, manager.TargetProductVersion, manager.SuitablePluginName ?? "none", manager.Enabled);
      // the plug-in's installer registers its parts once this action is over, and the facade opens a snapshot once the
      // action that asks it is over: each next step comes after that
      var snapshot = Path.GetTempFileName();
      File.WriteAllText(snapshot, Snapshot);
      ReentrancyGuard.Current.Queue("CoverageTry.Snapshot", () => Logger.Catch(() =>
      {
        if (manager.Enabled)
          manager.OpenSnapshot(snapshot);
        ReentrancyGuard.Current.Queue("CoverageTry.Map", () => Logger.Catch(() =>
        {
          if (manager.Enabled)
            Console.WriteLine("[try] {0} is {1} in the snapshot", LocalFile, container.GetComponent<SyneLioMediator>().GetSnapshotFileName(LocalFile));
          File.Delete(snapshot);

          var screenshot = Environment.GetEnvironmentVariable("COVERAGE_TRY_SCREENSHOT");
          if (Environment.GetEnvironmentVariable("DISPLAY") != null)
            ShowOptionsPage(lifetime, container, screenshot);
        }));
      }));
    }

    /// <summary>
    /// The integration's page in the options dialog: its texts are told and the screen is taken when a file is named.
    /// </summary>
    private static void ShowOptionsPage(Lifetime lifetime, IComponentContainer shell, string screenshot)
    {
      var definition = Lifetimes.Define(lifetime, "OptionsDialog");
      var dialog = TestWindows.CreateOptionsDialog(shell, definition);
      dialog.Show();
      dialog.CurrentPage = dialog.GetPage("JetBrains.SyneLio.DotCoverIntegration");
      Application.DoEvents();
      var shown = (Control) dialog.CurrentPage.Control;
      Console.WriteLine("[try] page {0}: {1}", shown.GetType().Name, string.Join(" | ", TestWindows.AllControls(shown).Select(control => control.Text).Where(text => text != "")));
      if (screenshot != null)
        using (var import = Process.Start("import", "-window root " + screenshot))
          import.WaitForExit();
      dialog.Close();
      definition.Terminate();
    }

    public override int Close()
    {
      myLifetime.Terminate();
      return 0;
    }
  }
}
