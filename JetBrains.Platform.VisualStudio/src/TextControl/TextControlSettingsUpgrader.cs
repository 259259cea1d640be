/*
 * Migrates legacy DefaultTextControlSchemeManager user settings into the application settings
 * store. The legacy provider passes its stored XML element to UpgradeDefaultTextControlScheme. A
 * CaretRow child, if present, becomes the HighlightCurrentLine setting.
 */
using System.Xml;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.Util.Special;

namespace JetBrains.VsIntegration.TextControl
{
  [GlobalSettingsUpgrader]
  public class TextControlSettingsUpgrader : IGlobalSettingsUpgrader
  {
    private static void UpgradeDefaultTextControlScheme(XmlElement element, IContextBoundSettingsStore boundSettingsStore)
    {
      // A null element means no legacy data exists, and nothing is written.
      if (element == null)
        return;

      var caretLineElement = element.SelectSingleNode("CaretRow") as XmlElement;
      if (caretLineElement != null)
      {
        // Ordinal string equality with bool.TrueString: only the exact text "True" gives true.
        // "true", "1" or any other text stores false.
        var value = caretLineElement.InnerText == bool.TrueString;
        boundSettingsStore.SetValue((TextControlSettings s) => s.HighlightCurrentLine, value);
      }
    }

    public void Upgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore,
      Lifetime upgradeLifetime)
    {
      legacySettingsProvider.Upgrade(XmlExternalizationScope.UserSettings, "DefaultTextControlSchemeManager",
        element => UpgradeDefaultTextControlScheme(element, boundSettingsStore));
    }
  }
}
