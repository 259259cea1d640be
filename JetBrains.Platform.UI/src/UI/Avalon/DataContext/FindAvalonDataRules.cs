/*
 * Collects data rules from WPF elements by raising a bubbling routed event on a target element and
 * gathering whatever its handlers add to the event's list. The target is the keyboard-focused
 * element, the element hit-tested under a screen point in a WPF-hosted window, or a given WPF
 * control; any other case yields an empty sequence. Handlers are attached through the
 * GetDataRulesBehavior attached property, whose change callback swaps the old handler for the new
 * one on the element.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
namespace JetBrains.UI.Avalon.DataContext
{
  /// <summary>
  /// Handles WPF content only; the priority value orders it relative to other exported
  /// IFindDataRules implementations.
  /// </summary>
  [ExportFindDataRules(Priority = 1.0)]
  public class FindAvalonDataRules : IFindDataRules
  {
    /// <summary>
    /// Because the event bubbles, handlers on the element and on each of its ancestors can all
    /// append to the same list, and the caller receives that list.
    /// </summary>
    [NotNull]
    private static IEnumerable<IDataRule> FindDataRulesInElement([NotNull] IInputElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      var args = new GetDataRulesEventArgs(element);
      // A throwing handler is logged rather than propagated, and rules added by handlers that ran
      // before it are still returned.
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

    IEnumerable<IDataRule> IFindDataRules.FindActiveDataRules()
    {
      // InputManager is only consulted on an STA thread; any other thread gets an empty result
      // instead.
      if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        return EmptyArray<IDataRule>.Instance;
      var focusedElement = InputManager.Current.PrimaryKeyboardDevice.FocusedElement;
      if (focusedElement == null)
        return EmptyArray<IDataRule>.Instance;
      return FindDataRulesInElement(focusedElement);
    }

    unsafe IEnumerable<IDataRule> IFindDataRules.FindDataRulesAtPoint(Point ptScreen)
    {
      // The WPF point is converted to a Windows Forms point so the native window under it can be
      // found.
      var hwnd = (IntPtr)User32Dll.WindowFromPoint((POINT)ptScreen.ToWinFormsPoint96());
      if (hwnd == IntPtr.Zero)
        return EmptyArray<IDataRule>.Instance;
      // Returns null for windows that do not host WPF content, so plain native or WinForms windows
      // yield nothing here.
      var hwndSource = HwndSource.FromHwnd(hwnd);
      if (hwndSource == null)
        return EmptyArray<IDataRule>.Instance;
      var rootVisual = hwndSource.RootVisual as UIElement;
      if (rootVisual == null)
        return EmptyArray<IDataRule>.Instance;
      // Converts the screen point into the root visual's coordinates; a null result means no
      // conversion was possible, and the lookup gives up.
      var ptRelativeToElement = rootVisual.TryPointFromScreen(ptScreen);
      if (ptRelativeToElement == null)
        return EmptyArray<IDataRule>.Instance;
      // Hit-testing finds the deepest input element under the point, so the event starts at the
      // innermost element and bubbles outward.
      var element = rootVisual.InputHitTest(ptRelativeToElement.Value);
      if (element == null)
        return EmptyArray<IDataRule>.Instance;
      return FindDataRulesInElement(element);
    }

    IEnumerable<IDataRule> IFindDataRules.FindDataRulesInControl(EitherControl control)
    {
      // Windows Forms controls are left to other IFindDataRules implementations.
      if (!control.IsAvalon)
        return EmptyArray<IDataRule>.Instance;
      return FindDataRulesInElement((UIElement)control);
    }
  }
  /// <summary>
  /// Carries the list that handlers of the bubbling data-rule event fill in, and defines the
  /// attached property used to subscribe handlers to that event.
  /// </summary>
  public class GetDataRulesEventArgs : RoutedEventArgs
  {
    public delegate void GetDataRulesEventHandler(object sender, GetDataRulesEventArgs args);

    /// <summary>
    /// Shared by every handler along the route; each one adds its rules here.
    /// </summary>
    [NotNull]
    public readonly List<IDataRule> DataRules = new List<IDataRule>();
    [NotNull]
    public static readonly RoutedEvent GetDataRulesEvent =
      EventManager.RegisterRoutedEvent("GetJetTooltip", RoutingStrategy.Bubble,
                                       typeof(GetDataRulesEventHandler), typeof(GetDataRulesEventArgs));
    /// <summary>
    /// Setting this attached property on an element subscribes the given handler to
    /// GetDataRulesEvent on it, and setting null unsubscribes it.
    /// </summary>
    public static readonly DependencyProperty GetDataRulesBehaviorProperty =
      DependencyProperty.RegisterAttached("GetDataRulesBehavior",
                                          typeof(GetDataRulesEventHandler),
                                          typeof(GetDataRulesEventArgs),
                                          new FrameworkPropertyMetadata(
                                            (PropertyChangedCallback)((o, args) =>
                                                                      {
                                                                        // Any failure, including use on a type that is not
                                                                        // an IInputElement, is logged here rather than
                                                                        // thrown back to the code that set the property.
                                                                        try
                                                                        {
                                                                          if (o == null)
                                                                            throw new ArgumentNullException(
                                                                              "The instance is NULL.", (Exception)null);
                                                                          var inputElement = o as IInputElement;
                                                                          if (inputElement == null)
                                                                          {
                                                                            var ex =
                                                                              new ArgumentOutOfRangeException(
                                                                                "target", o.GetType().Name,
                                                                                string.Format(
                                                                                  "This behavior can only be applied to {0}-derived types.",
                                                                                  typeof(IInputElement).Name));
                                                                            throw ex;
                                                                          }
                                                                          // Removing the previous handler first keeps exactly
                                                                          // one behaviour handler subscribed when the value is
                                                                          // replaced.
                                                                          if (args.OldValue != null)
                                                                            inputElement.RemoveHandler(GetDataRulesEvent, (GetDataRulesEventHandler)args.OldValue);
                                                                          if (args.NewValue != null)
                                                                            inputElement.AddHandler(GetDataRulesEvent, (GetDataRulesEventHandler)args.NewValue);
                                                                        }
                                                                        catch (Exception exception)
                                                                        {
                                                                          Logger.LogException(exception);
                                                                        }
                                                                      })));

    /// <summary>
    /// The source is the element on which the event is raised and from which bubbling starts.
    /// </summary>
    public GetDataRulesEventArgs(object source)
      : base(GetDataRulesEvent, source)
    {
    }

    public static GetDataRulesEventHandler GetGetDataRulesBehavior([NotNull] UIElement element)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      return (GetDataRulesEventHandler)element.GetValue(GetDataRulesBehaviorProperty);
    }

    /// <summary>
    /// Passing null removes the handler that was subscribed through this property.
    /// </summary>
    public static void SetGetDataRulesBehavior([NotNull] UIElement element, [CanBeNull] GetDataRulesEventHandler value)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      element.SetValue(GetDataRulesBehaviorProperty, value);
    }
  }
}
