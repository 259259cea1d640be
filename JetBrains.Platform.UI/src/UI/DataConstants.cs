/*
 * Declares typed data-context keys for a popup window context source and a close-all items
 * handler.
 */
using JetBrains.Application.DataContext;
using JetBrains.UI.ActionSystem.Actions.CloseAll;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.UI
{
  /// <summary>
  /// Inherits the application-level keys, so both sets are reachable through this class.
  /// </summary>
  public abstract class DataConstants : JetBrains.Application.DataContext.DataConstants
  {
    public static readonly DataConstant<PopupWindowContextSource> PopupWindowContextSource =
      new DataConstant<PopupWindowContextSource>("PopupWindowContext");

    public static readonly DataConstant<ICloseAllItems> CloseAllItems = new DataConstant<ICloseAllItems>("CloseAllItems");
  }
}
