/*
 * Tooltip display service. It exposes shared values (content margin, hover delay, render params)
 * and a popup mutex. Its Show method displays a windowless painter under HideFlags and a timeout,
 * and may return null.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.UI.Tooltips
{
  public interface ITooltipManager
  {
    Size ContentMargin { get; }
    TimeSpan HoverDelay { get; }
    /// <summary>
    /// Non-null mutex of the same type as IPopupWindow.Mutex.
    /// </summary>
    [NotNull]
    PopupWindowMutex PopupWindowMutex { get; }
    [NotNull]
    RenderParams RenderParams { get; }

    /// <summary>
    /// Shows a tooltip with a given IWindowlessControl painter.
    /// </summary>
    [CanBeNull]
    IPopupWindow Show(
      [NotNull] LifetimeDefinition lifetimeDefinition,
      [NotNull] IWindowlessControl painter, [NotNull] IPopupWindowContext context,
      HideFlags hideflags, TimeSpan timeout);
  }
}
