using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.Options;
using JetBrains.UI.Options.OptionPages;
using static JetBrains.Application.Env.ProductConfigurationsEx;
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.RsIntegration;
using JetBrains.Threading;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

// the version of OtherVersionPackage's product: one no descriptor of the add-in supports
[assembly: System.Reflection.AssemblyVersion("8.0.0.0")]

namespace RsIntegration.Tests
{
  /// <summary>
  /// The other IDE product in a version the add-in has no plug-in for: its package GUID, this assembly's version.
  /// </summary>
  [Guid("0C6E6407-13FC-4878-869A-C8B4016C57FE")]
  public class OtherVersionPackage : JobsPackage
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
  public class JobsPackage : IVsPackage
  {
    public virtual int SetSite(IServiceProvider psp)
    {
      ReentrancyGuard.Current.ExecuteOrQueue("JobsPackage.SetSite", () =>
        JetVisualStudioHost.GetOrCreateHost(psp).Environment.FullPartCatalogSet.Add(new TypesPartsCatalogue(typeof(Jobs))));
      return 0;
    }

    public int QueryClose(out int pfCanClose)
    {
      pfCanClose = 1;
      return 0;
    }

    public int Close() { return 0; }

    public int GetAutomationObject(string pszPropName, out object ppDisp)
    {
      ppDisp = null;
      return -2147467263;
    }

    public int CreateTool(ref Guid rguidPersistenceSlot) { return -2147467263; }

    public int ResetDefaults(uint grfFlags) { return 0; }

    public int GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage) { return -2147467263; }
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
        if (shot != null)
          locks.ReentrancyGuard.ExecuteOrQueue("Jobs.Options", () => ShowOptionsPage(solution, shot));
      }));
    }

    /// <summary>
    /// The add-in's options dialog (WinForms, as UI.Tests builds it from the product's components) on the integration's
    /// page, written to a PNG file; the page's text is written to standard output.
    /// </summary>
    private static void ShowOptionsPage(ISolution solution, string shot)
    {
      var definition = Lifetimes.Define(EternalLifetime.Instance, "OptionsDialog");
      try
      {
        var settingsStore = solution.GetComponent<ISettingsStore>();
        var dialog = new OptionsDialog(definition, solution.GetComponent<DataContexts>(), solution.GetComponent<IThreading>(),
          solution.GetComponent<IApplicationDescriptor>(), solution.GetComponent<FontsManager>(), solution.GetComponent<HelpSystem>(),
          solution.TryGetComponent<IMainWindow>(), solution.GetComponent<OptionsPageViewFactoryManager>(),
          new OptionPagesTree(solution.GetComponent<IOptionPagesList>().GetOptionPages()),
          solution.GetComponent<RunsProducts.ProductConfigurations>().GetInternalMode(),
          settingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetKey<OptionsDialogSettings>(SettingsOptimization.DoMeSlowly),
          solution.GetComponent<FormValidators>(), settingsStore, solution.GetComponent<IColorThemeManager>(),
          solution.GetComponent<IThemedIconManager>());
        dialog.Show();
        dialog.CurrentPage = dialog.GetPage("JetBrains.SyneLio.RsIntegration");
        for (int i = 0; i < 20; i++)
        {
          Application.DoEvents();
          System.Threading.Thread.Sleep(50);
        }
        foreach (var control in Descendants(dialog).Where(c => c.Visible && c.Text != ""))
          Console.WriteLine("[options] {0}: {1}", control.GetType().Name, control.Text);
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

    private static IEnumerable<Control> Descendants(Control control)
    {
      return control.Controls.Cast<Control>().SelectMany(child => new[] {child}.Concat(Descendants(child)));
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
