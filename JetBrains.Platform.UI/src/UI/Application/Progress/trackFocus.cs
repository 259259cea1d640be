/*
 * Tracks which native window and which WPF element hold keyboard focus in the process, and keeps a
 * bounded log of each change. When IsEnabled turns true, a WH_CALLWNDPROCRET hook watching
 * WM_SETFOCUS and WM_KILLFOCUS, and (while IsLoggingAvalon is true) WPF class handlers for
 * GotKeyboardFocus, fire FocusChanged. Each firing re-reads the focus into the Focused property.
 * Changes of Focused are written to the logger and turned into LogEntry records that hold the
 * ancestor chain of windows and logical-tree elements, an optional stack trace and the union of
 * screen bounds. Static helpers also format a window's parent path as text and fetch an HWND from
 * a UI Automation element.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Application;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Special;
using AutomationPeer = System.Windows.Automation.Peers.AutomationPeer;
using ContentElement = System.Windows.ContentElement;
using DependencyObject = System.Windows.DependencyObject;
using UIElement = System.Windows.UIElement;
using UIElement3D = System.Windows.UIElement3D;
using UIElementAutomationPeer = System.Windows.Automation.Peers.UIElementAutomationPeer;
using UIElement3DAutomationPeer = System.Windows.Automation.Peers.UIElement3DAutomationPeer;
using ContentElementAutomationPeer = System.Windows.Automation.Peers.ContentElementAutomationPeer;
using IInputElement = System.Windows.IInputElement;
using Keyboard = System.Windows.Input.Keyboard;
using LogicalTreeHelper = System.Windows.LogicalTreeHelper;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using RoutedEventHandler = System.Windows.RoutedEventHandler;
using EventManager = System.Windows.EventManager;

namespace JetBrains.UI.Application.Progress
{
  /// <summary>
  /// Focus tracker that works for any window or component.
  /// </summary>
  [ShellComponent]
  public class TrackFocus
  {
    /// <summary>
    /// Upper bound on the size of Log; InitLogFocused trims the oldest entries after each add so
    /// the count stays below this value.
    /// </summary>
    public static readonly int LogLengthLimit = 256;
    public static readonly bool OptionTrace = false;

    private const uint GA_PARENT = 1;

    /// <summary>
    /// Message id that InitDevenvGimmeFocus subscribes to through the hook manager.
    /// </summary>
    private readonly WindowsMessages WM_GIMMEFOCUS = (WindowsMessages)0x42A;

    // Put most recent records to the end.
    [NotNull] public readonly ListEvents<LogEntry> Log = new ListEvents<LogEntry>("BuildEvents", false);
    /// <summary>
    /// Current focus, rewritten on every FocusChanged firing; it holds an empty item (null Hwnd and
    /// Element) while tracking is off.
    /// </summary>
    public readonly IProperty<FocusedItem> Focused;

    /// <summary>
    /// Master switch: turning it true wires every focus source under a lifetime that ends when it
    /// turns false again.
    /// </summary>
    public readonly IProperty<bool> IsEnabled;
    /// <summary>
    /// When true, each log entry also records the ancestor chains of the focused window and
    /// element; defaults to true.
    /// </summary>
    public readonly IProperty<bool> IsLoggingFullChain;
    /// <summary>
    /// When true, WPF focus moves fire FocusChanged and the WPF element is stored in Focused and
    /// logged; defaults to true.
    /// </summary>
    public readonly IProperty<bool> IsLoggingAvalon;
    /// <summary>
    /// When true, each log entry captures a stack trace of the code that changed focus; defaults to
    /// true.
    /// </summary>
    public readonly IProperty<bool> IsLoggingStackTraces;

    /// <summary>
    /// Created on the first enable and kept for the global lifetime, because WPF class handlers
    /// cannot be unregistered, so they are registered only once.
    /// </summary>
    [CanBeNull] private ISimpleSignal AvalonFocusChanged;
    /// <summary>
    /// Fired by the native hook, by the WPF signal while it is connected, and once on each enable;
    /// every firing makes Focused re-read the focus.
    /// </summary>
    public readonly ISimpleSignal FocusChanged;


    /// <summary>
    /// Only creates the properties and the signal; nothing is hooked until IsEnabled becomes true.
    /// </summary>
    public TrackFocus([NotNull] Lifetime lifetimeGlobal, [NotNull] WindowsMessageHookManager hookman)
    {
      if (lifetimeGlobal == null) throw new ArgumentNullException("lifetimeGlobal");
      if (hookman == null) throw new ArgumentNullException("hookman");

      Focused = new Property<FocusedItem>(lifetimeGlobal, "Focused");
      IsEnabled = new Property<bool>(lifetimeGlobal, "TrackFocus::IsEnabled");
      IsLoggingFullChain = new Property<bool>(lifetimeGlobal, "TrackFocus::IsLoggingFullChain", true);
      IsLoggingAvalon = new Property<bool>(lifetimeGlobal, "TrackFocus::IsLoggingAvalon", true);
      IsLoggingStackTraces = new Property<bool>(lifetimeGlobal, "TrackFocus::IsLoggingStackTraces", true);
      FocusChanged = new SimpleSignal(lifetimeGlobal, "FocusChanged");

      // The sources and the subscriber that updates Focused are wired before the single Fire, so
      // Focused gets the current focus at once; logging is subscribed after that Fire, so it is
      // not attached during that first update.
      IsEnabled.WhenTrue(lifetimeGlobal, lifetimeIsEnabled =>
      {
        IsEnabled_FocusChanged_WinApiFocus(lifetimeIsEnabled);
        IsEnabled_FocusChanged_Avalon(lifetimeGlobal, lifetimeIsEnabled);
        IsEnabled_UpdateFocusOnFocusChange(lifetimeIsEnabled);

        FocusChanged.Fire();

        InitLogFocused(lifetimeIsEnabled);
      });
    }

    private unsafe void IsEnabled_UpdateFocusOnFocusChange([NotNull] Lifetime lifetime)
    {
      // Resets Focused to an empty item when tracking starts and when it stops, so a disabled
      // tracker never reports a stale window.
      lifetime.AddBracket(() => Focused.Value = new FocusedItem(), () => Focused.Value = new FocusedItem());

      FocusChanged.Advise(lifetime, () =>
      {
        // The HWND is taken from any thread of this process; the WPF element is included only when
        // IsLoggingAvalon is true and is null otherwise.
        Focused.Value = new FocusedItem
        {
          Hwnd = User32Dll.Helpers.GetFocusOnAnyThreadInOurProcess(),
          Element = IsLoggingAvalon.Value ? Keyboard.FocusedElement : null,
        };
      });
    }

    /// <summary>
    /// The signal is owned by lifetimeGlobal because the class handlers feeding it outlive any
    /// single enable period.
    /// </summary>
    private void IsEnabled_FocusChanged_Avalon([NotNull] Lifetime lifetimeGlobal, [NotNull] Lifetime lifetime)
    {
      if (AvalonFocusChanged == null)
      {
        AvalonFocusChanged = new SimpleSignal(lifetimeGlobal, "AvalonFocusChanged");
        // handledEventsToo is true, so focus moves already marked handled still fire; each
        // registration runs inside Logger.Catch, so a failure for one type does not stop the
        // others.
        new[] {typeof (UIElement), typeof (ContentElement), typeof (UIElement3D)
          }.ForEach(typeHandleOn => Logger.Catch(() => EventManager.RegisterClassHandler(
            typeHandleOn,
            Keyboard.GotKeyboardFocusEvent,
            new RoutedEventHandler(delegate { AvalonFocusChanged.Fire(); }),
            true)));
      }

      // Connects WPF focus into FocusChanged only while tracking and IsLoggingAvalon are both
      // true; at other times the class handlers fire a signal that nobody listens to.
      IsLoggingAvalon.WhenTrue(lifetime, lifeLoggingAvalon => AvalonFocusChanged.FlowInto(lifeLoggingAvalon, FocusChanged));
    }

    private void InitUiaFocus([NotNull] Lifetime lifetime)
    {
    }

    private unsafe void InitLogFocused([NotNull] Lifetime lifetime)
    {
      // On each change of Focused, logs the old and new HWND in hex and the old and new element,
      // then appends a full LogEntry for the new focus.
      Focused.Change.Advise_NoAcknowledgement(lifetime, args =>
      {
        Logger.LogMessage("[FOCUS] HWND: {0} -> {1}, Avalon: {2} -> {3}.",
          StringUtil.ToHexString(args.Old.Hwnd), StringUtil.ToHexString(args.New.Hwnd),
          args.Old.Element.QuoteIfNeeded(), args.New.Element.QuoteIfNeeded());
        Log.Add(LogFocusedWindow(args.New));
        // Trimming from the front drops the oldest entries; with a limit of 256, the count is at
        // most 255 after each add.
        while (Log.Count >= LogLengthLimit)
        {
          Log.RemoveAt(0);
        }
      });
    }

    /// <summary>
    /// Writes "Dp &lt;depth&gt; “title” &lt;type&gt; Path &lt;root&gt;/…/&lt;window&gt;". The depth
    /// is the number of ancestors, so a window without a parent gives "Dp 0" and a single hex
    /// handle in the path. The walk uses GetParent, which can also follow owner windows, unlike the
    /// GA_PARENT walk used for log entries.
    /// </summary>
    public static unsafe void ReportFocusedWindowToString([CanBeNull] void* hwndReport, [NotNull] StringBuilder sb, bool isDumpingStackTraces)
    {
      if (sb == null) throw new ArgumentNullException("sb");

      if (hwndReport != null)
      {
        var parents = new List<IntPtr>();
        for (void* hwnd = hwndReport; hwnd != null; hwnd = User32Dll.GetParent(hwnd))
        {
          parents.Add(new IntPtr(hwnd));
        }
        sb.AppendFormat("Dp ", new object[0]).Append(parents.Count - 1);
        sb.Append(" “").Append(User32Dll.Helpers.GetWindowText(new IntPtr(hwndReport))).Append("”");
        // A NativeWindow wrapper is preferred, then a WinForms Control; when neither wraps the
        // handle, the native window class name is printed instead.
        object managedwin = (object)NativeWindow.FromHandle(new IntPtr(hwndReport)) ?? Control.FromHandle(new IntPtr(hwndReport));
        sb.Append(" ").Append(managedwin != null ? managedwin.GetType().Name : User32Dll.Helpers.GetWindowClassName(new IntPtr(hwndReport)));
        sb.Append(" Path ");
        // Iterates backwards so the path runs from the root down to the reported window.
        for (int i = parents.Count - 1; i >= 0; i--)
        {
          sb.Append(StringUtil.ToHexString(parents[i]));
          if (i > 0) sb.Append("/");
        }
      }
      else
      {
        sb.Append(" <NULL>");
      }

      // The trace goes on its own line after the window report.
      if (isDumpingStackTraces)
      {
        sb.AppendLine();
        sb.AppendLine(Environment.StackTrace);
      }
    }

    /// <summary>
    /// Walks up with GetAncestor(GA_PARENT) until null and reverses the list, so records run from
    /// the root to the focused window. The per-window queries run lazily, when AddRange in
    /// LogFocusedWindow enumerates the result.
    /// </summary>
    private static unsafe IEnumerable<LogEntry.WindowRecord> LogFocusedWindow_ParentHwndsChain(void* hwndReport)
    {
      var parents = new List<IntPtr>();
      for (void* hwnd = hwndReport; hwnd != null; hwnd = User32Dll.GetAncestor(hwnd, WinAPIConstants.GA_PARENT))
      {
        parents.Add(new IntPtr(hwnd));
      }
      parents.Reverse();

      return parents.Select(hwnd =>
      {
        var window = new LogEntry.WindowRecord
        {
          Hwnd = (void*)hwnd,
        };

        try
        {
          // Only visible windows get screen bounds; hidden ones keep a null BoundsOnScreen.
          if (User32Dll.IsWindowVisible(window.Hwnd) != 0)
          {
            window.BoundsOnScreen = User32Dll.Helpers.GetWindowRect(new IntPtr(window.Hwnd));
          }
          // A class-name failure is ignored silently, while failures in the later queries are
          // logged below; either way the partly filled record is still returned.
          Logger.CatchSilent(() => window.WndClassName = User32Dll.Helpers.GetWindowClassName(new IntPtr(window.Hwnd)));
          window.Title = User32Dll.Helpers.GetWindowText(new IntPtr(window.Hwnd));

          var managedwin = (object)NativeWindow.FromHandle(new IntPtr(window.Hwnd)) ?? Control.FromHandle(new IntPtr(window.Hwnd));
          if (managedwin != null)
          {
            window.ManagedClassName = managedwin.GetType().Name;
          }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
        return window;
      });
    }

    /// <summary>
    /// Same root-to-leaf walk over the WPF logical tree; an element that is not a DependencyObject
    /// yields an empty chain. These records carry no Hwnd, so GetHwndOrClass shows their type
    /// names.
    /// </summary>
    private IEnumerable<LogEntry.WindowRecord> LogFocusedWindow_ParentElementsChain(IInputElement element)
    {
      var parents = new List<DependencyObject>();
      for (var elem = element as DependencyObject; elem != null; elem = LogicalTreeHelper.GetParent(elem))
      {
        parents.Add(elem);
      }

      parents.Reverse();
      return parents.Select(o =>
      {
        var window = new LogEntry.WindowRecord
        {
          ManagedClassName = o.GetType().FullName,
        };

        try
        {
          // Tries a UIElement peer first, then UIElement3D, then ContentElement; other
          // DependencyObjects get no peer and keep only their full type name.
          AutomationPeer peer = GeneralUtil.IfNotNull<UIElement, AutomationPeer>(o as UIElement, UIElementAutomationPeer.CreatePeerForElement)
            ?? GeneralUtil.IfNotNull<UIElement3D, AutomationPeer>(o as UIElement3D, UIElement3DAutomationPeer.CreatePeerForElement)
            ?? GeneralUtil.IfNotNull<ContentElement, AutomationPeer>(o as ContentElement, ContentElementAutomationPeer.CreatePeerForElement);

          if (peer != null)
          {
            window.BoundsOnScreen = SizeAndLength.ToWinFormsRectangle96(peer.GetBoundingRectangle());
            window.Title = peer.GetName();
            window.WndClassName = peer.GetClassName();
          }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
        return window;
      });
    }

    private unsafe void InitDevenvGimmeFocus(Lifetime lifetime, WindowsMessageHookManager hookman)
    {
      // For that message on any hooked window, logs the target window's report without a stack
      // trace.
      hookman.WindowsMessageHook.Windows.All.Messages[WM_GIMMEFOCUS].Advise(lifetime, (sender, args) =>
      {
        var msg = new StringBuilder();
        msg.Append("[FOCUS] Devenv WM_GIMMEFOCUS for ");
        msg.Append(StringUtil.ToHexString(new IntPtr(args.HWnd)));
        msg.Append(' ');
        ReportFocusedWindowToString(args.HWnd, msg, false);
        Logger.LogMessage(msg.ToString());
      });
    }

    private unsafe void IsEnabled_FocusChanged_WinApiFocus([NotNull] Lifetime lifetime)
    {
      // WH_CALLWNDPROCRET runs after the window procedure has handled the message, so the focus
      // query triggered by Fire sees the new state; the hook is disposed when tracking stops.
      var hook = new WindowsHook(HookType.WH_CALLWNDPROCRET, (sender, args) =>
      {
        CWPRETSTRUCT* pCwpr = args.GetCwpRetStruct();
        // Both losing and gaining focus fire, so focus leaving a window is noticed even when no
        // window of this thread gains it.
        if ((*pCwpr).message == (uint)WindowsMessages.WM_KILLFOCUS || (*pCwpr).message == (uint)WindowsMessages.WM_SETFOCUS)
        {
          FocusChanged.Fire();
        }
        return true;
      });
      lifetime.AddDispose(hook);
    }

    private string UiaIdToString(int[] uiaid)
    {
      // Joins the numbers as uppercase hex separated by dots; for example {42, 7} gives "2A.7".
      return CollectionUtil.AggregateString(uiaid.Select(n => n.ToString("X")), ".");
    }

    [NotNull]
    private unsafe LogEntry LogFocusedWindow([CanBeNull] FocusedItem item)
    {
      // Builds the entry for a new focus: target handle and element, time, window chain first and
      // then element chain, an optional stack trace, and the bounds of all screens.
      var record = new LogEntry
      {
        TargetHwnd = item.Hwnd,
        TargetElement = item.Element,
      };

      record.When = DateTime.Now;
      if (IsLoggingFullChain.Value)
      {
        if (record.TargetHwnd != null)
        {
          record.Windows.AddRange(LogFocusedWindow_ParentHwndsChain(record.TargetHwnd));
        }
        if (record.TargetElement != null && IsLoggingAvalon.Value)
        {
          record.Windows.AddRange(LogFocusedWindow_ParentElementsChain(record.TargetElement));
        }
      }

      if (IsLoggingStackTraces.Value)
      {
        // Skips the five innermost frames of the current call stack.
        record.CallStack = new StackTrace(5).ToString();
      }

      // Union of all monitor bounds; for example, two 1920×1080 screens side by side give
      // 0,0,3840,1080.
      record.ScreenBounds = Screen.AllScreens.Select(screen => screen.Bounds).Aggregate((a,b) => Rects.Unite(a, b));
      return record;
    }

    public class LogEntry
    {
      public readonly List<WindowRecord> Windows = new List<WindowRecord>();
      public string CallStack;
      public unsafe void* TargetHwnd;
      public IInputElement TargetElement;
      public Rectangle ScreenBounds;
      public DateTime When;

      public override unsafe string ToString()
      {
        var target = Windows.IsEmpty() 
          ? StringUtil.ToHexString(TargetHwnd)
          : Windows.Last().GetHwndOrClass();

        return string.Format("@{0} ({1}) — {2}",
          When.ToString("HH:mm:ss.f"),
          target,
          CollectionUtil.AggregateString(Windows.Select(wndrec => wndrec.GetHwndOrClass()), "/"));
      }

      public class WindowRecord
      {
        [CanBeNull] public string WndClassName;
        [CanBeNull] public string ManagedClassName;
        [CanBeNull] public unsafe void* Hwnd;
        [CanBeNull] public Rectangle? BoundsOnScreen;
        public string Title;

        public unsafe string GetHwndOrClass()
        {
          // The hex handle is preferred, then the short managed type name, then the native class;
          // a record with none of them prints "<NULL>".
          if (Hwnd != null)
          {
            return StringUtil.ToHexString(Hwnd);
          }
          if (!ManagedClassName.IsEmpty())
          {
            return ManagedClassName.GetLocalNameFromFullTypeName();
          }
          if (!WndClassName.IsEmpty())
          {
            return WndClassName;
          }

          return "<NULL>";
        }
      }
    }

    public struct FocusedItem : IEquatable<FocusedItem>
    {
      public unsafe void* Hwnd;
      public IInputElement Element;

      /// <summary>
      /// The handle is compared by value and the element by reference, so reading the same focus
      /// twice yields equal items.
      /// </summary>
      public unsafe bool Equals(FocusedItem other)
      {
        return new IntPtr(other.Hwnd) == new IntPtr(Hwnd) && ReferenceEquals(other.Element, Element);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj)) return false;
        return obj.GetType() == typeof(FocusedItem) && Equals((FocusedItem)obj);
      }

      public override unsafe int GetHashCode()
      {
        return (((ulong)Hwnd).GetHashCode() * 397) ^ (Element != null ? Element.GetHashCode() : 0);
      }

      public static bool operator ==(FocusedItem left, FocusedItem right)
      {
        return left.Equals(right);
      }

      public static bool operator !=(FocusedItem left, FocusedItem right)
      {
        return !left.Equals(right);
      }
    }

    /// <summary>Tries to fetch the HWND for a specified UI Automation element.</summary>
    /// <param name="uia">A window to retrieve the HWND for.</param>
    /// <returns>The non-zero HWND of the specified element or NULL when it's not found.</returns>
    public static unsafe void* GetHwndOfUiaRecursive([NotNull] AutomationElement uia)
    {
      // The walk moves up CachedParent only when an element reports a zero handle; an element
      // without the handle property makes GetHwndOfUia throw, and that exception propagates.
      var hwnd = GetHwndOfUia(uia);
      if (hwnd != null) return hwnd;
      if (uia.CachedParent != null) return GetHwndOfUiaRecursive(uia.CachedParent);
      return null;
    }

    /// <summary>Fetches an HWND from a specified UI Automation element.</summary>
    /// <param name="uia">A window to retrieve the HWND for.</param>
    /// <returns>The non-zero HWND of the specified element or NULL when it's not found.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="uia"/> is NULL.</exception>
    /// <exception cref="InvalidOperationException">When the HWND is not supported or when the property value is not of expected type.</exception>
    public static unsafe void* GetHwndOfUia([NotNull] AutomationElement uia)
    {
      if (uia == null) throw new ArgumentNullException("uia");

      // The property's runtime type varies, so IntPtr, UIntPtr, int and long are all accepted; a
      // zero value becomes a null pointer, meaning not found.
      var value = uia.GetCurrentPropertyValue(AutomationElement.NativeWindowHandleProperty);
      if (value == null) throw new InvalidOperationException("Could not get the HWND because this UI Automation Element is not a window.");

      if (value is IntPtr) return (void*)(IntPtr)value;
      if (value is UIntPtr) return (void*) (UIntPtr)value;
      if (value is int) return (void*) (int)value;
      if (value is long) return (void*) (long)value;

      throw new InvalidOperationException(string.Format("The HWND value is of an unsupported type {0}.", value.GetType().QuoteIfNeeded()));
    }
  }
}
