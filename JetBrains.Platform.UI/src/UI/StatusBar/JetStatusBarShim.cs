/*
 * Subclasses an existing native status bar window and hosts indicator controls inside its parts.
 * Indicator data turns into indicator views only while a handle is attached. Each added view
 * becomes a child window, removed views are destroyed, and any add, remove or resize request sends
 * WM_SIZE so the container lays the bar out again. Layout happens on SB_SETPARTS: each view is
 * measured and carves space out of the widest existing part, the enlarged edge array goes to the
 * original window procedure, and the views are placed in the rightmost parts. Every message also
 * refreshes the visibility property.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.Util.Interop;
using InternalMode = JetBrains.Application.Env.ProductConfigurationsEx.InternalMode;

namespace JetBrains.UI.StatusBar
{
  /// <summary>
  /// As a NativeWindow, WndProc sees the status bar's messages first and reaches the original
  /// window procedure through base.WndProc.
  /// </summary>
  public class JetStatusBarShim : NativeWindow
  {
    /// <summary>
    /// Filled from myIndicatorData by InitDataFlow while a handle exists; a view's index pairs it
    /// with its slot in the rectBounds list during layout.
    /// </summary>
    [NotNull] protected readonly IListEvents<JetStatusBarIndicatorView> myIndicatorViews = new ListEvents<JetStatusBarIndicatorView>("IndicatorViews");
    /// <summary>
    /// Mirrors Handle through OnHandleChange, so the data flow can react when a handle is assigned
    /// or released.
    /// </summary>
    [NotNull] private readonly Property<IntPtr> HandleProperty = new Property<IntPtr>("Handle");
    /// <summary>
    /// True while an SB_SETPARTS is being handled, so a nested one is passed through unchanged
    /// instead of being laid out again.
    /// </summary>
    private readonly Property<bool> IsInsideSetParts = new Property<bool>("IsInsideSetParts");
    /// <summary>
    /// Starts true; EnsureReadonly with the cookie means only code holding myReadonlyCookie can set
    /// it, and outside code can only read and observe it.
    /// </summary>
    private readonly Property<bool> myIsVisible = new Property<bool>("StatusBar.Shim.IsVisible", true).EnsureReadonly(myReadonlyCookie);
    [NotNull] private readonly IListEvents<JetStatusBarIndicator> myIndicatorData = new ListEvents<JetStatusBarIndicator>("IndicatorData");
    /// <summary>
    /// All zero, so delta is 0 in measuring and Deflate leaves the placed bounds unchanged.
    /// </summary>
    private Padding myPaddingAroundEachPart = new Padding(0, 0, 0, 0);
    /// <summary>
    /// Unmanaged memory reused across SB_SETPARTS calls to hold the edge array handed to the
    /// original procedure; disposed with the lifetime.
    /// </summary>
    private readonly FixedBuffer myRemappedPartsBuffer = new FixedBuffer();

    public JetStatusBarShim([NotNull] Lifetime lifetime,
                            InternalMode internalMode,
                            [NotNull] PopupMenu.JetPopupMenus jetPopupMenus,
                            [NotNull] UI.Application.WindowsMessageHookManager windowsMessageHookManager,
                            [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      myLifetime = lifetime;
      myInternalMode = internalMode;

      // When the lifetime ends, the parent of the last attached status bar is sent WM_SIZE so its
      // layout is computed again.
      myLifetime.AddAction(() =>
      {
        if (myLastHandle != IntPtr.Zero)
          InvalidateSizeOf(Win32Declarations.GetParent(myLastHandle));
      });

      InitDataFlow(jetPopupMenus, windowsMessageHookManager, mainWindowPopupWindowContext);
      myLifetime.AddDispose(myRemappedPartsBuffer);
    }

    public IListEvents<JetStatusBarIndicator> IndicatorData
    {
      [NotNull] get { return myIndicatorData; }
    }

    public IProperty<bool> IsVisible
    {
      [NotNull] get { return myIsVisible; }
    }

    public void Attach(IntPtr hwndStatusBar)
    {
      if (hwndStatusBar == IntPtr.Zero) throw new ArgumentNullException("hwndStatusBar");
      // AssignHandle subclasses the window now; ReleaseHandle runs when the lifetime ends.
      // OnHandleChange then updates HandleProperty, which starts or stops the view flow.
      myLifetime.AddBracket(
        () => AssignHandle(hwndStatusBar),
        () => ReleaseHandle());
      // Kept for the lifetime-end action, because Handle is zero once the handle has been
      // released.
      myLastHandle = hwndStatusBar;
    }

    /// <summary>
    /// Set difference of myStatusbarMessagesAll minus myStatusbarMessagesExpected, so SB_SIMPLE,
    /// SB_SETTIPTEXTW or WM_INPUT land here, for example.
    /// </summary>
    [NotNull] protected static JetHashSet<WindowsMessages> GetUnexpectedStatusBarMessages()
    {
      var set = new JetHashSet<WindowsMessages>();
      foreach (var message in myStatusbarMessagesAll)
        if (!myStatusbarMessagesExpected.Contains(message))
          set.Add(message);

      return set;
    }

    /// <summary>
    /// Zero handles are ignored. Sends WM_SIZE with SIZE_MAXSHOW and the current client size packed
    /// into lParam, then runs PerformLayout if the window is a WinForms control.
    /// </summary>
    private static void InvalidateSizeOf(IntPtr hwnd)
    {
      if (hwnd == IntPtr.Zero) return;
      var rectClient = User32Dll.Helpers.GetClientRect(hwnd);
      User32Dll.Helpers.SendMessageW(hwnd, WindowsMessages.WM_SIZE, (IntPtr) User32Dll.SIZE_MAXSHOW, (IntPtr) (POINT) (Point) rectClient.Size);
      var control = Control.FromHandle(hwnd);
      if (control != null)
        control.PerformLayout();
    }

    protected IListEvents<JetStatusBarIndicatorView> IndicatorViews
    {
      [NotNull] get { return myIndicatorViews; }
    }

    /// <summary>
    /// Does nothing before a handle is attached; resizes the parent first, then the status bar
    /// itself.
    /// </summary>
    protected void InvalidateSize()
    {
      if (Handle == IntPtr.Zero) return;
      InvalidateSizeOf(Win32Declarations.GetParent(Handle));
      InvalidateSizeOf(Handle);
    }

    private void InitDataFlow([NotNull] PopupMenu.JetPopupMenus jetPopupMenus,
                              [NotNull] UI.Application.WindowsMessageHookManager windowsMessageHookManager,
                              [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      // The flag is true while Handle is non-zero, and WhenTrue gives a lifetime that ends when
      // the handle goes away. FlowInto creates one view per indicator for that lifetime, so views
      // exist only while a window is attached.
      HandleProperty.MakeFlag_NotNull(myLifetime).WhenTrue(myLifetime, haveLifetimeHaveHandle =>
      {
        IndicatorData.FlowInto(haveLifetimeHaveHandle, myIndicatorViews, arg =>
          new JetStatusBarIndicatorView(arg, jetPopupMenus, windowsMessageHookManager, mainWindowPopupWindowContext));
      });

      // An added view must have no window yet. An existing one is destroyed and logged, then
      // CreateControl(this) makes it a child of this status bar.
      IndicatorViews.AddRemove.Advise_Add(myLifetime, args =>
      {
        var ivAdded = args.Value;
        if (ivAdded.Handle != IntPtr.Zero)
        {
          ivAdded.DestroyHandle();
          Logger.LogError("The indicator view must be a detached one at this point.");
        }
        ivAdded.CreateControl(this);
      });

      // Destroys the window of a view that leaves the list.
      IndicatorViews.AddRemove.Advise_Remove(myLifetime, args => args.Value.DestroyHandle());
      // For as long as a view stays in the list, its resize requests trigger a full size
      // invalidation.
      IndicatorViews.ForEachItem(myLifetime, (lifeView, view) =>
        view.WantsResize.Advise(lifeView, InvalidateSize));

      // Any add or remove lays the bar out again.
      IndicatorViews.AddRemove.Advise(myLifetime, InvalidateSize);
    }

    /// <summary>
    /// If the root window is missing or hidden, the property is held at true. Otherwise a mismatch
    /// schedules one deferred re-read. myVisibilityUpdatesWaiting folds a burst of messages into a
    /// single update, and the value is read again when that update runs.
    /// </summary>
    private unsafe void OnPingStatusBar()
    {
      void* contructionalWindow = User32Dll.GetAncestor((void*) Handle, User32Dll.GA_ROOT);
      if (contructionalWindow == null || User32Dll.IsWindowVisible(contructionalWindow) == 0)
      {
        IsVisible.SetValue(true, myReadonlyCookie);
        return;
      }

      if (User32Dll.Helpers.IsWindowVisible(Handle) != IsVisible.Value && !myVisibilityUpdatesWaiting)
      {
        myVisibilityUpdatesWaiting = true;
        Dispatcher.BeginInvoke("JSBS.PingStatusBar", () =>
        {
          myVisibilityUpdatesWaiting = false;
          IsVisible.SetValue(User32Dll.Helpers.IsWindowVisible(Handle), myReadonlyCookie);
        });
      }
    }

    /// <summary>
    /// Returns false, so SB_GETBORDERS always reaches the original procedure.
    /// </summary>
    private bool OnSbGetBorders(ref Message m)
    {
      return false;
    }
    
    /// <summary>
    /// Returns true only when Measure has already forwarded a rewritten message to base. False
    /// makes WndProc forward the original message.
    /// </summary>
    private bool OnSbSetParts(ref Message m)
    {
      if (Handle == IntPtr.Zero)
        return false;

      // Nested call: the message is passed through unmodified.
      if (IsInsideSetParts.Value)
      {
        if (myInternalMode == InternalMode.InternalMode)
          Logger.LogError("Reentrancy in SB_SETPARTS.");

        return false;
      }

      // PushValue restores the previous value on dispose, even if measuring throws.
      using (IsInsideSetParts.PushValue(true))
      {
        var changed = false;

        // One empty rectangle per view; Measure fills them in and Apply uses them.
        var rectBounds = new List<Rectangle>(myIndicatorViews.Count);

        for (int i = 0; i < myIndicatorViews.Count; i++)
          rectBounds.Add(Rectangle.Empty);

        // Measurement uses a graphics context from the status bar's DC, and Apply runs before that
        // context is released.
        using (var gc = GraphicsContainer.FromGetDc(Handle))
        {
          changed |= OnSbSetParts_Measure(ref m, rectBounds, gc);
          OnSbSetParts_Apply(rectBounds);
        }

        return changed;
      }
    }

    /// <summary>
    /// A collapsed rectangle hides its view; any other rectangle sets bounds and shows it.
    /// Exceptions are logged per view, so one failing view does not stop the rest.
    /// </summary>
    private void OnSbSetParts_Apply([NotNull] IList<Rectangle> rectBounds)
    {
      for (var index = 0; index < myIndicatorViews.Count; index++)
      {
        try
        {
          if (!User32Dll.Helpers.IsWindow(myIndicatorViews[index].Handle))
            throw new InvalidOperationException("We're trying to layout the indicator that has not been created as a window.");

          if (rectBounds[index].IsCollapsed())
            myIndicatorViews[index].Visible = false;
          else
          {
            myIndicatorViews[index].Bounds = rectBounds[index];
            myIndicatorViews[index].Visible = true;
          }
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }
    }

    /// <summary>
    /// The parts array holds right edges, for example {200, 300, 350}, giving widths {200, 100,
    /// 50}. A view wanting 60 px takes it from the widest part: widths become {140, 100, 50, 60}
    /// and edges {140, 240, 290, 350}. The total stays 350, and the view is later placed in [290,
    /// 350].
    /// </summary>
    private bool OnSbSetParts_Measure([NotNull] ref Message m,
                                      [NotNull] IList<Rectangle> rectBounds /* in client coordinates */,
                                      [NotNull] IGraphicsContainer gc)
    {
      if (rectBounds == null) throw new ArgumentNullException("rectBounds");
      if (gc == null) throw new ArgumentNullException("gc");

      if (rectBounds.Count != myIndicatorViews.Count)
        throw new InvalidOperationException(string.Format("The indicators cound and bounds count do not agree, {0} != {1}.", myIndicatorViews.Count, rectBounds.Count));

      // With no views, false makes WndProc forward the original message untouched.
      if (myIndicatorViews.Count == 0)
      {
        if (OptionTrace) Logger.LogMessage("[VSSB] Not setting parts, because we have no indicators to host.");
        return false;
      }

      // Per SB_SETPARTS, WParam is the part count and LParam points to an int array of right edges
      // in the caller's memory.
      var countParts = (int) m.WParam;
      if (countParts == 0)
      {
        Logger.LogMessage("[VSSB] Not setting parts, because there are no existing parts in the statusbar, maybe it's dead?");
        return false;
      }

      if (m.LParam == IntPtr.Zero)
      {
        Logger.LogMessage("[VSSB] Not setting parts, because the parts array is Null, maybe the status bar is dead?");
        return false;
      }

      var parts = new int[countParts];
      Marshal.Copy(m.LParam, parts, 0, countParts);

      var client = User32Dll.Helpers.GetClientRect(Handle);
      var delta = myPaddingAroundEachPart.Size;

      // Capacity for the original parts plus one new part per view.
      var widths = new List<int>(parts.Length + myIndicatorViews.Count);
      for (var i = 0; i < parts.Length; i++)
        widths.Add(parts[i] - (i > 0 ? parts[i - 1] : 0));

      for (int indIdx = 0; indIdx < myIndicatorViews.Count; indIdx++)
      {
        try
        {
          rectBounds[indIdx] = Rectangle.Empty;
          // Strict less-than means the first of several equally wide parts is chosen.
          int maxWidth = int.MinValue;
          int maxIndex = -1;
          for (var w = 0; w < parts.Length; w++)
          {
            if (maxWidth < widths[w])
            {
              maxWidth = widths[w];
              maxIndex = w;
            }
          }

          if (maxIndex == -1)
            throw new InvalidOperationException("Failed to locate the minimum.");

          // The donor part must keep MinFirstPartWidth; for example, 200 - 100 - 0 leaves 100 px
          // wide at full client height.
          var availableSize = new Size(widths[maxIndex] - MinFirstPartWidth - delta.Width, client.Height - delta.Height);
          // No room: the view keeps Rectangle.Empty and gets no part.
          if (availableSize.IsCollapsed()) continue;

          var desiredSize = myIndicatorViews[indIdx].GetDesiredSize(gc, availableSize);
          // A desired size larger than the limit throws. The catch below logs it, and the view
          // stays Empty because its slot was reset above.
          if (!desiredSize.IsConstrained(availableSize))
          {
            throw new InvalidOperationException(string.Format("The indicator “{2}” desired size {0} does not respect the limit {1}.", desiredSize, availableSize, myIndicatorViews[indIdx].GetType().AssemblyQualifiedName));
          }

          if (desiredSize.IsCollapsed()) continue;


          // Only the size is known here; the position is assigned after the original procedure has
          // accepted the new parts.
          rectBounds[indIdx] = new Rectangle(Point.Empty, desiredSize);

          int spanSize = desiredSize.Width + delta.Width;
          if (widths[maxIndex] - spanSize < MinFirstPartWidth)
          {
            throw new InvalidOperationException(string.Format("Failed to negotiate the sizes: even though the planned size of the part #{0} was above {1}, old size {2} minus delta size {3} is too small.", maxIndex, MinFirstPartWidth, widths[maxIndex], spanSize));
          }

          // The donor shrinks and the new width is appended, so indicator parts always end up to
          // the right of the existing parts, in view order.
          widths[maxIndex] -= spanSize;
          widths.Add(spanSize);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }

      // Running sum turns widths back into right edges.
      var remappedParts = new int[widths.Count];
      for (int i = 0; i < widths.Count; i++)
        remappedParts[i] = widths[i] + (i > 0 ? remappedParts[i - 1] : 0);

      // Carving out parts must not change the overall right edge.
      if (remappedParts[remappedParts.Length - 1] != parts[parts.Length - 1])
        throw new InvalidOperationException(string.Format("After inserting the new parts, the total length has changed, {0} -> {1}.", parts[parts.Length - 1], remappedParts[remappedParts.Length - 1]));

      // The edge array is copied into unmanaged memory because the message carries only a pointer.
      myRemappedPartsBuffer.Allocate(Marshal.SizeOf(remappedParts[0])*remappedParts.Length);
      Marshal.Copy(remappedParts, 0, myRemappedPartsBuffer.Address, remappedParts.Length);

      try
      {
        // The message is rewritten to point at the new array and count, then handed to the
        // original procedure. A failure there is logged and layout still continues.
        m.LParam = myRemappedPartsBuffer.Address;
        m.WParam = (IntPtr) remappedParts.Length;
        base.WndProc(ref m);
      }
      catch (Exception e)
      {
        Logger.LogException(string.Format("Failed to call the base status bar's Set Parts implementation. {0}", e.Message), e);
      }

      // query the result and satisfy.
      if ((int) User32Dll.Helpers.SendMessageW(Handle, WindowsMessages.SB_GETPARTS, IntPtr.Zero, IntPtr.Zero) > remappedParts.Length)
      {
        using (var checkParts = new FixedBuffer(remappedParts.Length*Marshal.SizeOf(remappedParts[0])))
        {
          User32Dll.Helpers.SendMessageW(Handle, WindowsMessages.SB_GETPARTS, (IntPtr) remappedParts.Length, checkParts.Address);
          Marshal.Copy(checkParts.Address, remappedParts, 0, remappedParts.Length);
        }
      }

      if (OptionTrace)
      {
        // Logs the old and new edge arrays side by side.
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendFormat("Old parts [{0}] = {{", parts.Length);
        foreach (var i in parts)
          sb.AppendFormat("{0}, ", i);

        sb.Append('}');
        sb.AppendLine();

        sb.AppendFormat("New parts [{0}] = {{", remappedParts.Length);
        foreach (var i in remappedParts)
          sb.AppendFormat("{0}, ", i);
        sb.Append('}');

        Logger.LogMessage("[VSSB] Setting parts: {0}", sb);
      }

      {
        // Walks views from last to first, each non-collapsed view taking the next part from the
        // right. Its absolute bounds span from the previous edge to that part's edge over the
        // client height, and the view is anchored far on both axes.
        var part = remappedParts.Length - 1;
        for (int i = myIndicatorViews.Count - 1; i >= 0; --i)
        {
          if (!rectBounds[i].IsCollapsed())
          {
            var boundsAbsolute = Rects.FromLtrbNonnegative(remappedParts[part - 1], client.Top, remappedParts[part], client.Bottom).Deflate(myPaddingAroundEachPart);
            rectBounds[i] = boundsAbsolute;
            var boundsRelative = new Rectangle(default(Point), rectBounds[i].Size);
            var boundsNonClient = new Rectangle(boundsAbsolute.Location - (Size) rectBounds[i].Location, boundsAbsolute.Size);
            myIndicatorViews[i].SetLayout(new LayoutResult(boundsAbsolute, boundsRelative, boundsNonClient, new Anchoring2D(Anchoring.Far, Anchoring.Far)));

            part--;
            if (part < 0)
              throw new InvalidOperationException("The numbers of indicators and parts would not agree.");
          }
        }
      }
      // True tells WndProc the message was already forwarded.
      return true;
    }

    /// <summary>
    /// Called when the window is assigned the Handle.
    /// </summary>
    protected override void OnHandleChange()
    {
      // Pushing Handle into the property after base ends the view lifetime when Handle becomes
      // zero and starts a new one when a handle is assigned.
      base.OnHandleChange();
      HandleProperty.Value = Handle;
    }

    /// <summary>
    /// Invokes the default window procedure associated with this window.
    /// </summary>
    /// <param name="m">A System.Windows.Forms.Message that is associated with the current Windows message.</param>
    protected override void WndProc(ref Message m)
    {
      // Exceptions are logged and never leave the window procedure. If one occurs before
      // base.WndProc, that message is not forwarded.
      try
      {
        // Set when a handler has already passed a rewritten message to base.
        bool andLater = false;
        switch ((WindowsMessages) (uint) m.Msg)
        {
          case WindowsMessages.SB_SETPARTS:
            andLater |= OnSbSetParts(ref m);
            break;

          case WindowsMessages.SB_GETBORDERS:
            andLater |= OnSbGetBorders(ref m);
            break;
        }

        OnPingStatusBar();

        // Unexpected messages are always logged; in internal mode they also fail an assertion.
        if (myStatusbarMessagesUnexpected.Contains((WindowsMessages) (uint) m.Msg))
        {
          Logger.LogMessage("[VSSB] Unexpected StatusBar message “{0}”.", (WindowsMessages) (uint) m.Msg);
          if (myInternalMode == InternalMode.InternalMode)
            Logger.Fail("[VSSB] (Internal) Unexpected StatusBar message “{0}”.", (WindowsMessages) (uint) m.Msg);
        }

        if (!andLater)
          base.WndProc(ref m);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    /// <summary>
    /// Every status bar message this class watches, plus WM_INPUT.
    /// </summary>
    [NotNull] protected static readonly JetHashSet<WindowsMessages> myStatusbarMessagesAll = new JetHashSet<WindowsMessages>(new[]
      {
        WindowsMessages.SB_SETPARTS,
        WindowsMessages.SB_GETPARTS,
        WindowsMessages.SB_GETBORDERS,
        WindowsMessages.SB_SETMINHEIGHT,
        WindowsMessages.SB_SIMPLE,
        WindowsMessages.SB_GETRECT,
        WindowsMessages.SB_ISSIMPLE,
        WindowsMessages.SB_SETICON,
        WindowsMessages.SB_SETTIPTEXTA,
        WindowsMessages.SB_SETTIPTEXTW,
        WindowsMessages.SB_GETTIPTEXTA,
        WindowsMessages.SB_GETTIPTEXTW,
        WindowsMessages.SB_GETICON,
        WindowsMessages.SB_SETUNICODEFORMAT,
        WindowsMessages.SB_GETUNICODEFORMAT,
        WindowsMessages.SB_SETBKCOLOR,
        WindowsMessages.WM_INPUT
      }, null);

    /// <summary>
    /// Messages the hosting is expected to receive; everything else in the full set counts as
    /// unexpected.
    /// </summary>
    [NotNull] protected static readonly IList<WindowsMessages> myStatusbarMessagesExpected = new[]
      {
        WindowsMessages.SB_GETRECT,
        WindowsMessages.SB_SETPARTS,
        WindowsMessages.SB_GETBORDERS,
        WindowsMessages.SB_GETPARTS,
        WindowsMessages.SB_SETICON,
        WindowsMessages.SB_GETUNICODEFORMAT,
      };

    /// <summary>
    /// Declared after both source collections, so textual static initialization order has them
    /// ready when this set is built.
    /// </summary>
    [NotNull] protected static readonly JetHashSet<WindowsMessages> myStatusbarMessagesUnexpected = GetUnexpectedStatusBarMessages();

    /// <summary>
    /// Captures the dispatcher of the constructing thread; deferred visibility updates are posted
    /// to it.
    /// </summary>
    private readonly JetDispatcher Dispatcher = JetDispatcher.CurrentDispatcher;
   
    /// <summary>
    /// The lifetime corresponding to the window existence.
    /// </summary>
    private readonly Lifetime myLifetime;

    private IntPtr myLastHandle;
    private bool myVisibilityUpdatesWaiting = false;
    /// <summary>
    /// Static and shared by all instances; only holders of this token can write IsVisible.
    /// </summary>
    private static readonly StandardPreconditions.ReadonlyToken myReadonlyCookie = new StandardPreconditions.ReadonlyToken("JetStatusBarShim");

    /// <summary>
    /// The minimum width, in pixels, that a donor part keeps after giving space to an indicator.
    /// </summary>
    public static readonly int MinFirstPartWidth = 100;
    public static readonly bool OptionTrace = Defines.IsModeAssert && false;
    private readonly InternalMode myInternalMode;

    /// <summary>
    /// Window class name of the common-controls status bar.
    /// </summary>
    [NotNull]
    public static readonly string StatusBarWindowClassName = @"msctls_statusbar32";

    /// <summary>
    /// Scans the child windows for a case-insensitive class name match, ranks matches by their
    /// number of ancestors, and keeps the shallowest. Returns zero when there is no match.
    /// </summary>
    public static IntPtr FindStatusBarInMainWindow(IntPtr hwndMain)
    {
      if (hwndMain == IntPtr.Zero) throw new ArgumentNullException("hwndMain");

      // Enumerate the whole tree, looking for the first “msctls_statusbar32” window.
      Func<IntPtr, int> GetWindowDepth = hwndOriginal =>
      {
        var depth = 0;
        var currentHwnd = hwndOriginal;
        // Counts GA_PARENT steps until no parent remains; the absolute number only matters for
        // comparing candidates.
        while ((currentHwnd = Win32Declarations.GetAncestor(currentHwnd, GetAncestorFlags.GA_PARENT)) != IntPtr.Zero)
          depth++;
        return depth;
      };

      var candidateWindows = User32Dll.Helpers.GetChildWindowHandles(hwndMain)
        .Where(hwnd => User32Dll.Helpers.GetWindowClassName(hwnd).ToLowerInvariant().Contains(StatusBarWindowClassName.ToLowerInvariant()))
        .Select(hwnd => new {hwnd, depth = GetWindowDepth(hwnd)})
        .OrderBy(data => data.depth).ToList();

      Logger.LogMessage("[VSSB] Found {0} statusbar windows in the application.", candidateWindows.Count);

      if (candidateWindows.IsEmpty())
        return IntPtr.Zero;

      var nShallowest = candidateWindows.First().depth;
      candidateWindows = candidateWindows.Where(data => data.depth == nShallowest).ToList();

      // Single throws when two status bars share the shallowest depth.
      var statusBarHwnd = candidateWindows.Single().hwnd;
      return statusBarHwnd;
    }
  }
}
