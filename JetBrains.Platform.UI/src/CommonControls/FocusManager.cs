/*
 * Tracks which window holds keyboard focus through a WH_CALLWNDPROCRET hook, whose callback
 * HookOnFocus sees WM_SETFOCUS, WM_KILLFOCUS and menu-loop messages after windows have processed
 * them. Each focus message first goes to the subscribed FocusChanged handlers, each passed through
 * the Filter delegate. Then, unless focus is locked, the current and previous handles are updated
 * and NotifyAllParents tells the IFocusListener controls along the old and new parent chains.
 * LockFocus and ReleaseFocus keep a counter that freezes the tracked handle, for example while a
 * menu loop runs. The listener list and the filter are shared state guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  public abstract class FocusManager
  {
    /// <summary>
    /// Decides whether one listener receives one notification; OnFocusChanged calls it once per
    /// listener per event, and an exception it throws is caught and logged like a listener's.
    /// </summary>
    public delegate bool FocusChangedFilter(nint hWnd, bool hasFocus, FocusChangedHandler listener);

    public delegate void FocusChangedHandler(object sender, FocusChangedEventArgs focusChangedArgs);

    public abstract nint CurrentFocus { get; }

    public abstract FocusChangedFilter Filter { get; set; }

    public abstract Control GetFocus();

    public abstract event FocusChangedHandler FocusChanged;
    
    /// <summary>
    /// Immutable pair of a window handle and whether that window gained (true) or lost (false)
    /// focus.
    /// </summary>
    public class FocusChangedEventArgs : EventArgs
    {
      private readonly nint myHandle;
      private readonly bool myHasFocus;

      public FocusChangedEventArgs(nint handle, bool hasFocus)
      {
        myHandle = handle;
        myHasFocus = hasFocus;
      }

      public nint Handle
      {
        get { return myHandle; }
      }

      public bool HasFocus
      {
        get { return myHasFocus; }
      }
    }
  }

  [ShellComponent(ProgramConfigurations.NOT_VS_ADDIN)]
  internal class FocusManagerImpl : FocusManager, IDisposable
  {
    private nint myCurrentFocus = IntPtr.Zero;
    /// <summary>
    /// While this is above zero, the hook leaves the tracked handles unchanged and skips parent
    /// notification for set and kill messages.
    /// </summary>
    private int myFocusLockCount;
    private WindowsHook myHook;
    /// <summary>
    /// The default filter lets every listener through.
    /// </summary>
    private FocusChangedFilter myFilter = (wnd, focus, listener) => true;
    private readonly List<FocusChangedHandler> myListeners = new List<FocusChangedHandler>();
    /// <summary>
    /// Focus before the last tracked change; LockFocus rolls back to it when that change was very
    /// recent.
    /// </summary>
    private nint myPrevFocus;
    /// <summary>
    /// Time of the last tracked WM_SETFOCUS; it stays DateTime.MinValue until the first one, so
    /// NoTimeSpent returns false before then.
    /// </summary>
    private DateTime mySetFocusTimeUtc;
    private readonly object mySyncObject = new object();

    public FocusManagerImpl()
    {
      if (myHook == null)
      {
        // The hook lives as long as this component and is released in Dispose.
        myHook = new WindowsHook(HookType.WH_CALLWNDPROCRET, HookOnFocus);
      }
    }

    /// <summary>
    /// Example: a WM_SETFOCUS tracked at time t followed by LockFocus at t+100 ms restores the
    /// previous handle, while LockFocus at t+200 ms keeps the new one.
    /// </summary>
    public void LockFocus()
    {
      //Note: setting focus doesn't always result in HookEx. I don't know how to find out
      //important to always track myCurrentFocus, hence the following fix:
      if (NoTimeSpent(DateTime.UtcNow, mySetFocusTimeUtc))
        myCurrentFocus = myPrevFocus;

      ++myFocusLockCount;
      // A zero old handle skips the first loop of NotifyAllParents, so only the chain of the
      // current focus is told it has focus.
      NotifyAllParents(myCurrentFocus, IntPtr.Zero);
    }

    public void ReleaseFocus()
    {
      // Unbalanced releases are logged and ignored, so the counter never goes below zero.
      if (myFocusLockCount == 0)
      {
        Logger.LogMessage(LoggingLevel.NORMAL, "Lock focus count mismatch");
        return;
      }

      // Releasing does not re-notify anyone; tracking resumes with the next focus message.
      --myFocusLockCount;
    }

    /// <summary>
    /// Returns true when fewer than 150 ms separate the two times, and also when the span is
    /// negative because before is later than now.
    /// </summary>
    internal bool NoTimeSpent(DateTime now, DateTime before)
    {
      TimeSpan span = now.Subtract(before);
      Logger.LogMessage("Diff = {0}", span.TotalMilliseconds);
      return span.TotalMilliseconds < 150.0;
    }

    unsafe bool HookOnFocus(object sender, HookEventArgs e)
    {
      CWPRETSTRUCT* data = e.GetCwpRetStruct();
      
      var msg = (WindowsMessages) data->message;
      var wParam = data->wParam;

      switch (msg)
      {
        // focus is set to the window
        case WindowsMessages.WM_SETFOCUS:
          // Takes the focused window from GetFocus instead of the hooked message's own window
          // handle.
          var hwndFocus = (nint) User32Dll.GetFocus();
          // Handlers are told even while focus is locked; only the tracked state and the parent
          // notification depend on the lock.
          OnFocusChanged(hwndFocus, true);
          if (myFocusLockCount == 0)
          {
            myPrevFocus = myCurrentFocus;
            myCurrentFocus = hwndFocus;
            mySetFocusTimeUtc = DateTime.UtcNow;
            NotifyAllParents(hwndFocus, myPrevFocus);
          }
          break;

          // focus is removed from the window
        case WindowsMessages.WM_KILLFOCUS:
          // Reports the tracked focused handle, which is the window losing focus.
          OnFocusChanged(myCurrentFocus, false);
          // For WM_KILLFOCUS, wParam is the window receiving focus; tracking is cleared only when
          // that is zero, otherwise the matching WM_SETFOCUS updates it.
          if (myFocusLockCount == 0 && wParam == IntPtr.Zero)
          {
            myPrevFocus = myCurrentFocus;
            myCurrentFocus = IntPtr.Zero;
            NotifyAllParents(IntPtr.Zero, myPrevFocus);
          }
          break;

        case WindowsMessages.WM_ENTERMENULOOP:
          // Locking keeps the transient focus changes of a menu from being recorded until
          // WM_EXITMENULOOP releases the lock.
          LockFocus();
          NotifyAllParents(myCurrentFocus, IntPtr.Zero);
          break;

        case WindowsMessages.WM_EXITMENULOOP:
          ReleaseFocus();
          break;
      }

      return true;
    }

    /// <summary>
    ///   Notify focus change to all parent controls
    /// </summary>
    /// <param name = "hNew">New focused hwnd</param>
    /// <param name = "hOld">Prev. focused hwnd</param>
    [Guard(Rgc.Invariant)]
    unsafe void NotifyAllParents(nint hNew, nint hOld)
    {
      // if common parent is found notify hold to the rest
      for (nint h = hOld; h != IntPtr.Zero; h = Win32Declarations.GetParent(h))
      {
        // A nonzero result means h is an ancestor of both windows, so it and everything above it
        // still contain the focus and are left out of the lost-focus walk. Example: old A and new
        // B both inside panel P, where A is not an ancestor of B, notifies only A here.
        if (User32Dll.IsChild((void*) h, (void*) hNew) != 0)
        {
          break;
        }
        
        // Each exception is logged and the walk continues, so one failing control does not stop
        // the others; the arguments always carry hOld, not the ancestor h.
        try
        {
          // notify listener if found
          var focusListener = System.Windows.Forms.Control.FromHandle(h) as IFocusListener;
          if (focusListener != null)
            focusListener.OnFocusChanged(this, new FocusManager.FocusChangedEventArgs(hOld, false));
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
        }
      }

      // if not found notify hNew up to the root
      for (nint h = hNew; h != IntPtr.Zero; h = Win32Declarations.GetParent(h))
      {
        try
        {
          // notify listener if found
          var focusListener = System.Windows.Forms.Control.FromHandle(h) as IFocusListener;
          if (focusListener != null)
            focusListener.OnFocusChanged(this, new FocusManager.FocusChangedEventArgs(hNew, true));
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
        }
      }
    }

    /// <summary>
    /// Copies the filter and listeners under the lock and calls them outside it, so a handler may
    /// subscribe or unsubscribe during dispatch without changing the list being iterated.
    /// </summary>
    private void OnFocusChanged(nint hWnd, bool hasFocus)
    {
      List<FocusChangedHandler> listeners;
      FocusChangedFilter filter;
      lock (mySyncObject)
      {
        filter = myFilter;
        listeners = new List<FocusChangedHandler>(myListeners);
      }

      foreach (FocusChangedHandler listener in listeners)
      {
        try
        {
          if (filter(hWnd, hasFocus, listener))
          {
            listener(this, new FocusChangedEventArgs(hWnd, hasFocus));
          }
        }
        catch (Exception e)
        {
          Logger.LogException(string.Format("Exception in focus listener '{0}'", listener), e);
        }
      }
    }

    #region Члены FocusManager

    /// <summary>
    /// Duplicates are allowed, and Remove drops one occurrence at a time.
    /// </summary>
    public override event FocusChangedHandler FocusChanged
    {
      add { lock (mySyncObject) myListeners.Add(value); }
      remove { lock (mySyncObject) myListeners.Remove(value); }
    }

    public override Control GetFocus()
    {
      // Control.FromHandle returns null when the handle is zero or does not belong to a WinForms
      // control.
      return Control.FromHandle(myCurrentFocus);
    }

    public override nint CurrentFocus
    {
      get { return myCurrentFocus; }
    }

    public override FocusChangedFilter Filter
    {
      get { return myFilter; }
      set
      {
        // A null filter is rejected because OnFocusChanged invokes the filter without checking it.
        if (value == null)
          throw new ArgumentNullException("value");
        myFilter = value;
      }
    }

    void IDisposable.Dispose()
    {
      // Setting the hook to null after disposing it makes a second Dispose call do nothing.
      if (myHook != null)
      {
        myHook.Dispose();
        myHook = null;
      }
    }

    #endregion
  }
}
