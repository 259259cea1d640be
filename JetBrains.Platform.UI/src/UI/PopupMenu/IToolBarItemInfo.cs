/*
 * Describes a toolbar item through data-flow members: a click signal carrying a JetPopupMenuDoc
 * and live checked and presentation properties. Its Keys shortcut and tooltip text are read-only.
 */
using System.Windows.Forms;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.UI.RichText;

namespace JetBrains.UI.PopupMenu
{
  public interface IToolBarItemInfo
  {
    ISignal<JetPopupMenuDoc> Clicked { get; }
    IProperty<bool> IsChecked { get; }
    IProperty<IPresentableItem> Presentation { get; }
    Keys Shortcut { get; }
    RichText.RichText TooltipText { get; }
  }
}
