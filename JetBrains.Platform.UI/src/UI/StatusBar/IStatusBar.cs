/*
 * A status bar model made of non-null live properties for visibility, text and emphasis, plus an
 * observable list of indicators.
 */
using JetBrains.DataFlow;
using JetBrains.Annotations;

namespace JetBrains.UI.StatusBar
{
  public interface IStatusBar
  {
    [NotNull] IListEvents<JetStatusBarIndicator> Indicators { get; }
    [NotNull] IProperty<bool> IsVisible { get; }
    [NotNull] IProperty<string> Text { get; }
    [NotNull] IProperty<bool> IsEmphasized { get; }
  }
}
