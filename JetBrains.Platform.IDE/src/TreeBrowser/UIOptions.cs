/*
 * Adds an internal options page with a single checkbox that edits the WPF tree setting.
 */
using System.Windows.Forms;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Options;
using JetBrains.UI.Options.Helpers;
using static JetBrains.UI.Options.Helpers.Controls;

namespace JetBrains.IDE.TreeBrowser
{
  /// <summary>
  /// PID feeds both this attribute and the base constructor, so both refer to the same page id.
  /// </summary>
  [OptionsPage(PID, "Internal UI Options", null, Internal = true)]
  internal class UIOptions : AStackPanelOptionsPage
  {
    public const string PID = "UIOptions";

    public UIOptions(Lifetime lifetime, FontsManager fontsManager, OptionsSettingsSmartContext optionsSettingsStore)
      : base(lifetime, fontsManager, PID)
    {
      Controls.Add(new SectionHeading("UI"));

      var useWPFCheckBox = new CheckBoxDisabledNoCheck("Use WPF tree implementation");
      Controls.Add(useWPFCheckBox);
      // The binding between UseWPFTree and the checkbox's logical checked state is tied to the
      // page lifetime.
      optionsSettingsStore.SetBinding(lifetime, (TreeModelBrowserSettings s) => s.UseWPFTree, useWPFCheckBox.CheckedLogicallyProperty, null);
    }
  }
}
