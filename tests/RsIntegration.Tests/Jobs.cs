using System;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.SyneLio.RsIntegration;
using JetBrains.Threading;
using JetBrains.VsIntegration.Application;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

// the version of OtherVersionPackage's product: one no descriptor of the add-in supports
[assembly: System.Reflection.AssemblyVersion("8.0.0.0")]

namespace RsIntegration.Tests
{
  /// <summary>
  /// The other IDE product in a version the add-in has no plug-in for: its package GUID, this assembly's version.
  /// </summary>
  [Guid("0C6E6407-13FC-4878-869A-C8B4016C57FE")]
  public class OtherVersionPackage : TestPackage
  {
    public override int SetSite(IServiceProvider psp) { return 0; }
  }

  /// <summary>
  /// What the add-in's windows ask of the integration, asked inside the stand-in IDE: the tests' package (loaded with
  /// /Package) brings <see cref="Jobs"/>, a solution component of the add-in's product, which asks the manager when
  /// the solution has opened, out of the reentrancy guard (as a window's event would), and writes what it got to
  /// standard output.
  /// </summary>
  [Guid("6D1E2C0B-5A43-4F7E-9C1D-2B8E4A7F3C51")]
  public class JobsPackage : TestPackage
  {
    public override int SetSite(IServiceProvider psp)
    {
      ReentrancyGuard.Current.ExecuteOrQueue("JobsPackage.SetSite", () =>
        JetVisualStudioHost.GetOrCreateHost(psp).Environment.FullPartCatalogSet.Add(new TypesPartsCatalogue(typeof(Jobs))));
      return 0;
    }
  }

  [SolutionComponent]
  public class Jobs
  {
    public const string Adds = "Calc.Tests.CalcTests.Adds", Subtracts = "Calc.Tests.CalcTests.Subtracts";

    /// <summary>
    /// Where the options page's screenshot goes (the environment variable names it), if it is taken.
    /// </summary>
    public const string OptionsShot = "RSINTEGRATION_TESTS_OPTIONS_SHOT";

    public Jobs(Lifetime lifetime, IRsIntegrationManager manager, IShellLocks locks, ISolution solution)
    {
      // queued after the plug-in's parts, which its installer adds in the same way
      locks.ReentrancyGuard.ExecuteOrQueue("Jobs", () => locks.Dispatcher.BeginInvoke(lifetime, "Jobs", () =>
      {
        Run(manager);
        var shot = Environment.GetEnvironmentVariable(OptionsShot);
        locks.ReentrancyGuard.ExecuteOrQueue("Jobs.Options", () => ShowOptionsPage(solution, shot));
      }));
    }

    /// <summary>
    /// The add-in's options dialog (WinForms, built as tests/TestWindows.cs does) on the integration's
    /// page; the page's text is written to standard output, and the screen to a PNG file when one is named (for tries).
    /// </summary>
    private static void ShowOptionsPage(ISolution solution, string shot)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "OptionsDialog");
      try
      {
        var dialog = TestWindows.CreateOptionsDialog(SolutionInstance.GetContainer(solution), definition);
        dialog.Show();
        dialog.CurrentPage = dialog.GetPage("JetBrains.SyneLio.RsIntegration");
        for (int i = 0; i < 20; i++)
        {
          Application.DoEvents();
          System.Threading.Thread.Sleep(50);
        }
        foreach (var control in TestWindows.AllControls(dialog).Where(c => c.Visible && c.Text != ""))
          Console.WriteLine("[options] {0}: {1}", control.GetType().Name, control.Text);
        if (shot != null)
          System.Diagnostics.Process.Start("import", "-window root " + shot).WaitForExit();
        dialog.Close();
      }
      catch (Exception e)
      {
        Console.WriteLine("[options] {0}", e);
      }
      finally
      {
        definition.Terminate();
      }
    }

    private static void Run(IRsIntegrationManager manager)
    {
      Console.WriteLine("[jobs] detected: {0}, plug-in: {1}, error: {2}, enabled: {3}", manager.TargetProductVersion,
        manager.SuitablePluginName, manager.SuitablePluginInstallationError, manager.Enabled);
      try
      {
        foreach (var point in manager.GetNavigationPoints(Adds).ToList())
        {
          Console.WriteLine("[jobs] navigation point: {0}", point.Text);
          point.Navigate(true);
        }
        manager.RunTests(new[] {Adds, Subtracts, Adds});
      }
      catch (Exception e)
      {
        Console.WriteLine("[jobs] {0}: {1}", e.GetType().Name, e.Message);
      }
    }
  }
}
