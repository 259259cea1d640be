/*
 * Extension methods that connect an action bar manager to WPF elements: they build toolbars, menus
 * and context menus from a named action group, each with a delegate that looks up the data rules
 * of the relevant element whenever it is invoked. Context menus go through
 * IActionBarManagerEx.ShowPopupMenu, which asserts the reentrancy guard and opens the menu at a
 * screen point. Bars created here are registered for disposal with the given lifetime. The
 * automatic-scoping variants create the bar first and only then put its control into a shared box
 * that the rule delegate reads, so lookups return no rules until that assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.ActionManagement
{
  public static class IActionBarManagerAvalonEx
  {
    /// <summary>
    /// Adds a context menu (that depends on the selection and the action group the <paramref name="thіs" /> was obtained with)
    /// and ties it to a visual element.
    /// </summary>
    /// <param name="lifetime"> program lifetime. </param>
    /// <param name="element"> Target element. </param>
    /// <param name="threading"> Threading used to show the menu. </param>
    public static void AttachPopupMenuToAvalonElement([NotNull] this IActionBarManager thіs, [NotNull] Lifetime lifetime,
                                                     [NotNull] FrameworkElement element,
                                                     [NotNull] string sActionGroupId,
                                                     [NotNull] IThreading threading)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (element == null)
        throw new ArgumentNullException("element");
      if (sActionGroupId == null)
        throw new ArgumentNullException("sActionGroupId");
      if (threading == null)
        throw new ArgumentNullException("threading");

      // The handler marks the event handled so WPF opens no menu of its own, then defers the real
      // showing through threading.ExecuteOrQueue under the given lifetime; the menu is anchored at
      // the element that raised the event, or at the attached element when the source is not a
      // UIElement, and the cursor coordinates are passed as a client point to be converted to
      // screen coordinates.
      var FOnOpen = new ContextMenuEventHandler(delegate(object sender, ContextMenuEventArgs args)
                                                  {
                                                    Logger.Catch(delegate
                                                                   {
                                                                     args.Handled = true;
                                                                     threading.ExecuteOrQueue
                                                                       (lifetime, "ShowPopupMenu", delegate
                                                                                                     {
                                                                                                       thіs.ShowPopupMenuInAvalonElement
                                                                                                         (args.OriginalSource as UIElement ?? element,
                                                                                                          sActionGroupId,
                                                                                                          new Point(args.CursorLeft, args.CursorTop));
                                                                                                     });
                                                                   });
                                                  });
      // Subscribes now and unsubscribes when the lifetime ends, so no handler stays on the element
      // past it.
      lifetime.AddBracket(delegate { element.ContextMenuOpening += FOnOpen; },
                          delegate { element.ContextMenuOpening -= FOnOpen; });
    }

    public static void ShowPopupMenuInAvalonElement(
      [NotNull] this IActionBarManager thіs, [NotNull] UIElement element,
      [NotNull] string sActionGroupId, Point ptClient)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (element == null)
        throw new ArgumentNullException("element");
      if (sActionGroupId == null)
        throw new ArgumentNullException("sActionGroupId");

      // The rules lambda is passed to ShowPopupMenu unevaluated, so the element's data rules are
      // looked up only when the delegate is invoked; the client point is converted to screen
      // coordinates of the element first.
      thіs.ShowPopupMenu
        (thіs.ActionManager.GetActionGroup(sActionGroupId),
         () =>
         thіs.ActionManager.DataContexts.FindDataRules.FindDataRulesInControl(element), element.PointToScreen(ptClient));
    }

    [NotNull]
    public static UIElement CreateActionBarForAvalonControl(
      [NotNull] this IActionBarManager thіs, [NotNull] Lifetime lifetime, string sActionGroupId,
      [NotNull] UIElement contextparent)
    {
      // Making the parent a focus scope lets GetFocusedElement(contextparent) below report the
      // element focused inside it; rules come from that element, or from the parent when nothing
      // in the scope has focus. Unlike the other entry points, the arguments here are not
      // null-checked.
      FocusManager.SetIsFocusScope(contextparent, true);
      var bar = thіs.CreateActionBar
        (
          thіs.ActionManager.GetActionGroup(sActionGroupId), true,
          () =>
          thіs.ActionManager.DataContexts.FindDataRules.FindDataRulesInControl(
            FocusManager.GetFocusedElement(contextparent) as UIElement ?? contextparent));

      // The bar is disposed when the lifetime ends.
      lifetime.AddDispose(bar);
      return (UIElement) bar.Control;
    }

    [NotNull]
    public static UIElement CreateActionBarForAvalonControl_AutomaticScoping(
      [NotNull] this IActionBarManager thіs, [NotNull] Lifetime lifetime, [NotNull] string sActionGroupId)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (sActionGroupId == null)
        throw new ArgumentNullException("sActionGroupId");

      // The box is empty while CreateActionBar runs because the toolbar control does not exist
      // yet; the rule delegate returns no rules until the box is filled below.
      var boxedToolbar = new Boxed<UIElement>(null);

      var bar = thіs.CreateActionBar
        (
          thіs.ActionManager.GetActionGroup(sActionGroupId), true,
          CreateBarForAvalonControlCore_AutomaticScoping(lifetime, thіs.ActionManager, boxedToolbar));
      lifetime.AddDispose(bar);

      // Filling the box after creation is what enables the delegate; any rule lookup made before
      // this point yields an empty sequence.
      boxedToolbar.Value = (UIElement) bar.Control;
      return boxedToolbar.Value;
    }

    [NotNull]
    public static UIElement CreateActionMenuForAvalonControl_AutomaticScoping(
      [NotNull] this IActionBarManager thіs, [NotNull] Lifetime lifetime, [NotNull] string sActionGroupId)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (sActionGroupId == null)
        throw new ArgumentNullException("sActionGroupId");

      // Same two-step scheme as the toolbar variant, with the menu's control as the element the
      // delegate scopes from.
      var boxedToolbar = new Boxed<UIElement>(null);
      var bar = thіs.CreateActionMenu(thіs.ActionManager.GetActionGroup(sActionGroupId),
                                     CreateBarForAvalonControlCore_AutomaticScoping(lifetime, thіs.ActionManager,
                                                                                    boxedToolbar));
      lifetime.AddDispose(bar);

      boxedToolbar.Value = (UIElement) bar.Control;
      return boxedToolbar.Value;
    }


    /// <summary>
    /// Builds the rule delegate shared by the automatic-scoping methods. Its captured focusscope
    /// and ticksFocusscope persist across calls, caching the focus scope that contains the toolbar
    /// for up to 1000 ms of Environment.TickCount; a null cached scope forces a fresh lookup, which
    /// covers the first call. Rules come from the element focused within that scope, else from the
    /// scope itself if it is a UIElement, else from the toolbar. Example: called at ticks 5000,
    /// 5400 and 6200, the scope is looked up at 5000, reused at 5400 (400 ≤ 1000) and looked up
    /// again at 6200 (1200 &gt; 1000).
    /// </summary>
    [NotNull]
    static Func<IEnumerable<IDataRule>> CreateBarForAvalonControlCore_AutomaticScoping(
      [NotNull] Lifetime lifetime, IActionManager actionman, Boxed<UIElement> boxedToolbar)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      DependencyObject focusscope = null;
      int ticksFocusscope = int.MinValue;
      return
        delegate
          {
            var tb = boxedToolbar.Value;
            // Before the creating method has stored the control there is nothing to scope from.
            if (tb == null)
              return Enumerable.Empty<IDataRule>();
            if (Environment.TickCount - ticksFocusscope > 1000 || focusscope == null)
            {
              // When the toolbar has no enclosing focus scope, the toolbar itself serves as the
              // scope.
              focusscope = FocusManager.GetFocusScope(tb) ?? tb;
              ticksFocusscope = Environment.TickCount;
            }
            return
              actionman.DataContexts.FindDataRules.FindDataRulesInControl(
                FocusManager.GetFocusedElement(focusscope) as UIElement  ?? focusscope as UIElement ?? tb);
          };
    }
  }

  public static class IActionBarManagerEx
  {
    /// <summary>
    /// Must run with the reentrancy guard held, as asserted below, and with a point that passes
    /// AssertIsReal; the menu is created from the group and the rules delegate, then opened at the
    /// screen point with BeginShow.
    /// </summary>
    [Guard(Rgc.Any)]
    public static void ShowPopupMenu(
      this IActionBarManager thіs, [NotNull] IActionGroup group,
      [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules, Point ptScreen)
    {
      if (group == null) throw new ArgumentNullException("group");
      if (FGetDataRules == null) throw new ArgumentNullException("FGetDataRules");

      PlatformObsoleteStatics.Instance.GetComponent<IThreading>().ReentrancyGuard.AssertGuarded();
      ptScreen.AssertIsReal("Invalid point.");

      var menu = thіs.CreateActionContextMenu(group, FGetDataRules);
      menu.BeginShow(ptScreen);
    }

    [Guard(Rgc.Any)]
    public static void Update([NotNull] this IActionBar thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");

      // The data context is created under a lifetime that Lifetimes.Using scopes to this call, and
      // the bar is updated with it.
      Lifetimes.Using(lifetime => thіs.Update(thіs.CreateDataContext(lifetime)));
    }
  }
}
