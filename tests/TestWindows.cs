using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env;
using JetBrains.Application.Settings;
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.Options;
using static JetBrains.Application.Env.ProductConfigurationsEx;

/// <summary>
/// Shared by the test projects that open the platform's or the add-in's WinForms windows.
/// </summary>
public static class TestWindows
{
  /// <summary>
  /// Builds the WinForms options dialog from the composed product's components, as its constructor asks; nothing in
  /// the program creates it (the program's own entry opens the WPF window, which cannot run under Mono).
  /// </summary>
  public static OptionsDialog CreateOptionsDialog(IComponentContainer shell, LifetimeDefinition definition)
  {
    var settingsStore = shell.GetComponent<ISettingsStore>();
    return new OptionsDialog(definition, shell.GetComponent<DataContexts>(), shell.GetComponent<IThreading>(),
      shell.GetComponent<IApplicationDescriptor>(), shell.GetComponent<FontsManager>(), shell.GetComponent<HelpSystem>(),
      shell.TryGetComponent<IMainWindow>(), shell.GetComponent<OptionsPageViewFactoryManager>(),
      new OptionPagesTree(shell.GetComponent<IOptionPagesList>().GetOptionPages()),
      shell.GetComponent<RunsProducts.ProductConfigurations>().GetInternalMode(),
      settingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetKey<OptionsDialogSettings>(SettingsOptimization.DoMeSlowly),
      shell.GetComponent<FormValidators>(), settingsStore, shell.GetComponent<IColorThemeManager>(), shell.GetComponent<IThemedIconManager>());
  }

  /// <summary>
  /// The control's children and theirs, depth first.
  /// </summary>
  public static IEnumerable<Control> AllControls(Control parent)
  {
    return parent.Controls.Cast<Control>().SelectMany(child => new[] {child}.Concat(AllControls(child)));
  }
}
