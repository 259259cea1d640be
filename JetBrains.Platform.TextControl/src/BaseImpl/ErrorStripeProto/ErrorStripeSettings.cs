/*
 * Declares the persisted error stripe settings and their defaults: anchoring to the right, editor
 * colors on, and the highlighters viewport range not shown.
 */
using JetBrains.Application.Settings;
using System.Windows.Forms;

namespace JetBrains.TextControl.BaseImpl.ErrorStripeProto
{
  [SettingsKey(typeof(EnvironmentSettings), "Error stripe settings")]
  public class ErrorStripeSettings
  {
    [SettingsEntry(AnchorStyles.Right, "Error stripe position")]
    public AnchorStyles ErrorStripeAnchoring;

    [SettingsEntry(true, "Use text editor colors for error stripe marks")]
    public bool IsErrorStripeInEditorColorsMode;

    [SettingsEntry(false, "Show highlighters viewport range")]
    public bool RenderHighlightersViewportRange;
  }
}
