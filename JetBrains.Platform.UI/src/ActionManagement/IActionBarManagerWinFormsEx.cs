/*
 * WinForms counterparts of the WPF helpers: they create an action bar or show a context menu for a
 * named action group, with data rules looked up from a given control each time the rule delegate
 * is invoked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public static class IActionBarManagerWinFormsEx
  {
    [NotNull]
    public static IActionBar CreateActionBarForWinFormsControl([NotNull] this IActionBarManager thіs,
                                                               [NotNull] string sActionGroupId,
                                                               [NotNull] Control controlDataProviding,
                                                               bool isAutoUpdate)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (sActionGroupId == null)
        throw new ArgumentNullException("sActionGroupId");
      if (controlDataProviding == null)
        throw new ArgumentNullException("controlDataProviding");

      // isAutoUpdate is passed straight to the manager; rules always come from
      // controlDataProviding rather than from whatever control has focus.
      return thіs.CreateActionBar(thіs.ActionManager.GetActionGroup(sActionGroupId), isAutoUpdate,
                                  () => thіs.ActionManager.DataContexts.FindDataRules.FindDataRulesInControl(controlDataProviding));
    }

    /// <summary>
    /// Position and rules can come from different controls: the menu is placed relative to control,
    /// while rules are read from dataContextControl, which is not null-checked.
    /// </summary>
    public static void ShowPopupMenuInWinFormsControl(
      [NotNull] this IActionBarManager thіs, [NotNull] Control control, Control dataContextControl,
      [NotNull] string sActionGroupId, Point ptClient)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (control == null)
        throw new ArgumentNullException("control");
      if (sActionGroupId == null)
        throw new ArgumentNullException("sActionGroupId");
      // A disposed control is refused before its coordinates are converted.
      if (control.IsDisposed)
        throw new ObjectDisposedException(control.GetType().AssemblyQualifiedName);

      // The client point becomes a screen point of control and is then converted by
      // ToAvalonPoint96 to the WPF Point that ShowPopupMenu takes.
      thіs.ShowPopupMenu
        (
          thіs.ActionManager.GetActionGroup(sActionGroupId),
          () => thіs.ActionManager.DataContexts.FindDataRules.FindDataRulesInControl(dataContextControl), control.PointToScreen(ptClient).ToAvalonPoint96());
    }
  }
}
