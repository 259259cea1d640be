/*
 * Lets WPF elements under the mouse supply their own tooltip through a bubbling routed event. On
 * each mouse hook, the finder gets the hooked window's HwndSource, converts the cursor to
 * root-visual coordinates and hit-tests. It then raises GetJetTooltipEvent from the hit element
 * with a GetJetTooltipEventArgs. A handler on the route answers by calling SetTooltip, which
 * builds an AvalonTooltipElement, checks that the hover point lies inside the tool area and marks
 * the event handled. The finder returns that element, or null if any step finds nothing or a
 * handler throws.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Tooltips;
using JetBrains.UI.Utils;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.UI.Avalon.Tooltips
{
  [ShellComponent]
  public class AvalonTooltipManagerComponent
  {

    /// <summary>
    /// Bubble routing lets an ancestor of the hit element answer for it; handlers must match
    /// GetJetTooltipEventHandler.
    /// </summary>
    [NotNull]
    public static readonly RoutedEvent GetJetTooltipEvent = EventManager.RegisterRoutedEvent("GetJetTooltip", RoutingStrategy.Bubble, typeof(GetJetTooltipEventHandler), typeof(AvalonTooltipManagerComponent));
  }


  /// <summary>
  /// Priority 1 sets this finder apart from the WinForms finder, which leaves Priority at its
  /// default 0.
  /// </summary>
  [ExportFindTooltipElementsAtCursorAttruibute(Priority = 1)]
  internal sealed class FindAvalonTooltipElementsAtCursor : IFindTooltipElementsAtCursor
  {
    public unsafe ITooltipElement TryFindElementUnderCursor(
      Lifetime lifetime, MOUSEHOOKSTRUCT* pMouseHook)
    {
      // try to get the Avalon tooltip info from the element that is at the current cursor's position

      // Step 1: find the Avalon control window under cursor
      var mainAvalonWindow = HwndSource.FromHwnd((IntPtr)pMouseHook->hwnd);
      // FromHwnd gives null for windows not hosted by WPF, so those end here with no element.
      if (mainAvalonWindow == null)
        return null;

      // Step 2: Find the root element of the window
      var rootElement = mainAvalonWindow.RootVisual as UIElement;
      if (rootElement == null)
        return null;

      // Step 3: Get the cursor position in the root visual's space
      var ptRoot = rootElement.TryPointFromScreen(((System.Drawing.Point)pMouseHook->pt).ToAvalonPoint96());
      if (ptRoot == null)
        return null;

      // Step 4: Hit testing the root visual to find the element under the cursor
      var elementHit = rootElement.InputHitTest(ptRoot.Value);
      if (elementHit == null)
        return null;

      // The raw screen point travels with the args so that SetTooltip can give the new element its
      // screen origin.
      var args = new GetJetTooltipEventArgs(lifetime, elementHit, rootElement, ptRoot.Value, (System.Drawing.Point)pMouseHook->pt);

      // A handler that throws is logged and swallowed, so one faulty element yields no tooltip
      // instead of an exception escaping the mouse hook.
      try
      {
        elementHit.RaiseEvent(args);
      }
      catch (System.Exception exc)
      {
        Logger.LogException("Failed to query the element for a tooltip.", exc);
        return null;
      }

      // Stays null unless some handler called SetTooltip successfully.
      return args.TooltipElement;
    }
  }

  /// <summary>
  /// Carries the hit context to tooltip handlers and collects the one tooltip element they produce.
  /// </summary>
  public class GetJetTooltipEventArgs : RoutedEventArgs
  {
    [NotNull] public readonly Lifetime Lifetime;

    [NotNull] public readonly IInputElement HitElement;
    
    readonly Point myPointInRoot;

    readonly System.Drawing.Point myPointOnScreen;

    [NotNull] readonly UIElement myRootElement;
    
    [CanBeNull] AvalonTooltipElement myTooltipElement;
    
    //GetTooltipEventArgs is supposed to be constructed by the Tooltip manager to extend wherever we need
    public GetJetTooltipEventArgs([NotNull] Lifetime lifetime,
      [NotNull] IInputElement elemHit, [NotNull] UIElement elemRoot, Point ptRoot, System.Drawing.Point ptScreen)
      :
        base(AvalonTooltipManagerComponent.GetJetTooltipEvent, elemHit)
    {
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      if (elemHit == null) throw new System.ArgumentNullException("elemHit");
      if (elemRoot == null) throw new System.ArgumentNullException("elemRoot");
      Lifetime = lifetime;
      HitElement = elemHit;
      myRootElement = elemRoot;
      myPointInRoot = ptRoot;
      myPointOnScreen = ptScreen;
    }


    [CanBeNull]
    public AvalonTooltipElement TooltipElement
    {
      get { return myTooltipElement; }
    }
    
    public Point GetPointInVisual([NotNull] Visual visual)
    {
      if (visual == null) throw new System.ArgumentNullException("visual");
      // TransformToDescendant gives null when the visual is not below the root, and that case is
      // reported as InvalidOperationException.
      GeneralTransform transform = myRootElement.TransformToDescendant(visual);
      if (transform == null)
      {
        var x = new System.InvalidOperationException(
          "The coordinate transform from the root element coordinate space to the target element coordinate space is not available.");

        throw x;
      }

      return transform.Transform(myPointInRoot);
    }

    public void SetTooltip(
      [NotNull] UIElement element,
      [NotNull] ITooltipInfo tti)
    {
      if (element == null) throw new ArgumentNullException("element");
      if (tti == null) throw new ArgumentNullException("tti");

      var elem = new AvalonTooltipElement(Lifetime, element, myPointOnScreen, tti);

      // The hover point is tested in the new element's client space, computed from the screen
      // point by ScreenToClient. On a miss, the args stay unanswered and unhandled.
      if (!tti.HitTestToolArea(elem.OriginalPointClient))
      {
        var x = new System.ArgumentOutOfRangeException(
          "tti", tti, "The tool area does not include the tooltip hit testing point.");

        throw x;
      }

      // Setting Handled keeps ordinary handlers further up the route from running, so the
      // innermost element that answers wins.
      Handled = true;
      myTooltipElement = elem;
    }    
  }
}
