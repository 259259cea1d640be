/*
 * Gathers data rules across mixed WPF and Windows Forms window hierarchies, starting from the
 * focused element, a screen point or a given control and walking upward through native parent
 * windows. At each window it hit-tests any hosted WPF content at a reference screen point and
 * raises the bubbling data-rule event, then asks the WinForms or native window wrapper for that
 * handle if it implements IDataRuleProvider. Windows are visited innermost first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.DataContext;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using Point = System.Windows.Point;

namespace JetBrains.UI.src.DataContext
{
  [ExportFindDataRules(Priority = 2.0)]
  public class FindAvalonAndWinFormsDataRules : IFindDataRules
  {
    /// <summary>
    /// As an iterator, this runs nothing until enumerated, so the thread check happens on the
    /// enumerating thread.
    /// </summary>
    IEnumerable<IDataRule> IFindDataRules.FindActiveDataRules()
    {
      var focusedElement = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA
        ? InputManager.Current.PrimaryKeyboardDevice.FocusedElement
        : null;
      if (focusedElement != null)
      {
        foreach (var rule in FindInAvalonElementAndAvalonParents(focusedElement))
          yield return rule;
        // Find data contexts declared in a HwndSource if any.
        var fe = focusedElement as DependencyObject;
        var hwndSource = fe != null ? PresentationSource.FromDependencyObject(fe) as HwndSource : null;
        var focusedHwnd = hwndSource != null ? hwndSource.Handle : IntPtr.Zero;
        // The focused window's WPF tree has already been queried, so only its non-WPF wrapper is
        // asked and the walk continues from its parent.
        if (focusedHwnd != IntPtr.Zero)
          foreach (var rule in FindInThisHwndNonAvalon(focusedHwnd).Concat(FindInParentHwndAndParents(focusedHwnd)))
            yield return rule;
      }
      else
      {
        // Find data contexts declared in the focused window
        // and in all parent windows if any.
        var primaryMouseWindow = User32Dll.Helpers.GetFocus();
        // With no WPF focus, the native focus window is walked with a zero reference point, which
        // is then used to hit-test any WPF content in that first window.
        foreach (var rule in FindInThisHwndAndParents(primaryMouseWindow, default(System.Drawing.Point)))
          yield return rule;
      }
    }

    unsafe IEnumerable<IDataRule> IFindDataRules.FindDataRulesAtPoint(Point ptScreen)
    {
      var ptScreenWfs = ptScreen.ToWinFormsPoint96();
      var hwnd = (IntPtr)User32Dll.WindowFromPoint((POINT)ptScreenWfs);
      if (hwnd == IntPtr.Zero)
        return EmptyArray<IDataRule>.Instance;
      return FindInThisHwndAndParents(hwnd, ptScreenWfs);
    }

    /// <summary>
    /// Because this is an iterator, the null check throws only when enumeration begins, not at the
    /// call.
    /// </summary>
    IEnumerable<IDataRule> IFindDataRules.FindDataRulesInControl(EitherControl control)
    {
      if (control == null)
        throw new ArgumentNullException("control");
      var hwnd = IntPtr.Zero;
      if (control.IsAvalon)
      {
        foreach (var rule in FindInAvalonElementAndAvalonParents(control.Element))
          yield return rule;
        var hwndSource = PresentationSource.FromVisual(control.Element) as HwndSource;
        if (hwndSource != null)
        {
          hwnd = hwndSource.Handle;
          foreach (var rule in FindInThisHwndNonAvalon(hwnd))
            yield return rule;
        }
      }
      else
      {
        foreach (var rule in FindInThisControl(control.Control))
          yield return rule;
        hwnd = control.Control.Handle;
      }
      // If a WPF control has no HwndSource, hwnd stays zero, IsWindow fails and no parent rules
      // are added.
      foreach (var rule in FindInParentHwndAndParents(hwnd))
        yield return rule;
    }

    [NotNull]
    private static IEnumerable<IDataRule> FindInAvalonElementAndAvalonParents([NotNull] IInputElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      var args = new GetDataRulesEventArgs(element);
      try
      {
        element.RaiseEvent(args);
      }
      catch (Exception ex)
      {
        var ex2 = new InvalidOperationException("Failed to query the element for data providers.", ex);
        Logger.LogException(ex2);
      }
      return args.DataRules;
    }

    private static IEnumerable<IDataRule> FindInThisControl([CanBeNull] System.Windows.Forms.Control control)
    {
      var provider = control as IDataRuleProvider;
      if (provider == null)
        return EmptyList<IDataRule>.InstanceList;
      return provider.GetDataRules();
    }

    /// <summary>
    /// Starts at the parent of hwnd, using a point taken from the child's window rectangle so that
    /// hit-testing in the parent lands on the area the child occupies.
    /// </summary>
    private IEnumerable<IDataRule> FindInParentHwndAndParents(IntPtr hwnd)
    {
      if (!User32Dll.Helpers.IsWindow(hwnd))
        return EmptyList<IDataRule>.InstanceList;
      var parent = User32Dll.Helpers.GetParent(hwnd);
      if (parent == IntPtr.Zero)
        return EmptyList<IDataRule>.InstanceList;
      var ptScreenReference = User32Dll.Helpers.GetWindowRect(hwnd).GetCenter();
      return FindInThisHwndAndParents(parent, ptScreenReference);
    }

    private IEnumerable<IDataRule> FindInThisHwndAndParents(IntPtr hwnd,
      System.Drawing.Point ptScreenReference)
    {
      // Ends when GetParent returns zero, that is, after the top-level window has been handled.
      while (hwnd != IntPtr.Zero)
      {
        var hwndSource = HwndSource.FromHwnd(hwnd);
        if (hwndSource != null)
          foreach (var rule in FindInHwndSource(hwndSource, ptScreenReference))
            yield return rule;
        foreach (var rule in FindInThisHwndNonAvalon(hwnd))
          yield return rule;
        // Recomputed before moving up, so each parent is hit-tested at a point inside the window
        // just visited.
        ptScreenReference = User32Dll.Helpers.GetWindowRect(hwnd).GetCenter();
        hwnd = User32Dll.Helpers.GetParent(hwnd);
      }
    }

    [NotNull]
    private static IEnumerable<IDataRule> FindInHwndSource([NotNull] HwndSource hwnds,
      System.Drawing.Point ptScreenReference)
    {
      if (hwnds == null)
        throw new ArgumentNullException("hwnds");
      var rootVisual = hwnds.RootVisual as UIElement;
      if (rootVisual == null)
        return EmptyArray<IDataRule>.Instance;
      // The reference point is a Windows Forms screen point and is converted to a WPF point before
      // being mapped into the root visual.
      var ptRelativeToElement = rootVisual.TryPointFromScreen(ptScreenReference.ToAvalonPoint96());
      if (ptRelativeToElement == null)
        return EmptyArray<IDataRule>.Instance;
      var element = rootVisual.InputHitTest(ptRelativeToElement.Value);
      if (element == null)
        return EmptyArray<IDataRule>.Instance;
      return FindInAvalonElementAndAvalonParents(element);
    }

    private IEnumerable<IDataRule> FindInThisHwndNonAvalon(IntPtr hwnd)
    {
      // FromHandle finds a Control only for WinForms handles, so NativeWindow is tried next; the
      // object cast lets the two different result types share one null-coalescing expression.
      var window = System.Windows.Forms.Control.FromHandle(hwnd) ?? (object)NativeWindow.FromHandle(hwnd);
      var provider = window as IDataRuleProvider;
      if (provider == null)
        return EmptyList<IDataRule>.InstanceList;
      return provider.GetDataRules();
    }
  }
}
