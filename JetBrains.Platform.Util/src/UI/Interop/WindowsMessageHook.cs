/*
 * Installs one WH_CALLWNDPROCRET Windows hook for its dispatcher thread and routes each message
 * that a window procedure has finished handling to the handlers registered for that window handle
 * and message code. Callers reach registration through chained wrappers:
 * Windows[handle].Messages[code] returns a Message, and its events or Advise call
 * AddRemoveMessageHandler, which stores entries in a dictionary keyed first by target handle and
 * then by message. Handle zero stands for all windows, and message code zero (WM_NULL) stands for
 * all messages. The hook is created when the first entry is added and disposed when the last entry
 * is removed. Handlers may set LResult, which is written back into the hooked message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Wrappers;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.Interop
{
  public class WindowsMessageHook : IDisposable
  {
    /// <summary>
    /// Key comparer for the inner per-window dictionaries; it hashes a message by its underlying
    /// integer value.
    /// </summary>
    private sealed class WindowsMessagesEqualityComparer : IEqualityComparer<WindowsMessages>
    {
      #region Implementation of IEqualityComparer<WindowsMessages>

      bool IEqualityComparer<WindowsMessages>.Equals(WindowsMessages x, WindowsMessages y)
      {
        return x == y;
      }

      int IEqualityComparer<WindowsMessages>.GetHashCode(WindowsMessages x)
      {
        return (int) x;
      }

      #endregion

      [NotNull] public static readonly WindowsMessagesEqualityComparer Instance = new WindowsMessagesEqualityComparer();
    }

    /// <summary>
    /// Key comparer for the outer dictionary; it compares handles by value and hashes them by
    /// converting the handle to int.
    /// </summary>
    private sealed class IntPtrEqualityComparer : IEqualityComparer<IntPtr>
    {
      #region Implementation of IEqualityComparer<System.IntPtr>

      bool IEqualityComparer<IntPtr>.Equals(IntPtr x, IntPtr y)
      {
        return x == y;
      }

      int IEqualityComparer<IntPtr>.GetHashCode(IntPtr x)
      {
        return (int) x;
      }

      #endregion

      [NotNull] public static readonly IntPtrEqualityComparer Instance = new IntPtrEqualityComparer();
    }

    /// <summary>
    /// Selects register or unregister, so adding and removing share one code path.
    /// </summary>
    public enum AddRemove
    {
      Add,
      Remove
    }

    /// <summary>
    /// One registration. Target is the handle whose messages fire it, which is an ancestor when
    /// parents are included; OriginalTarget is the handle the caller asked for. Handler is the
    /// delegate that gets invoked. OriginalHandler is the caller's own delegate, used by
    /// RemoveAll(owner) and by the move-handler lookup.
    /// </summary>
    protected class WindowsMessageHookEntry
    {
      #region Fields

      protected readonly EventHandler<WindowsMessageEventArgs> myHandler;
      protected readonly WindowsMessages myMessage;
      protected readonly Delegate myOriginalHandler;
      protected readonly IntPtr myOriginalTarget;
      protected readonly IntPtr myTarget;

      #endregion

      #region Constructors

      public WindowsMessageHookEntry(IntPtr target, IntPtr original, WindowsMessages message,
        [NotNull] EventHandler<WindowsMessageEventArgs> handler, [NotNull] Delegate originalhandler)
      {
        myTarget = target;
        myOriginalTarget = original;
        myMessage = message;
        myHandler = handler;
        myOriginalHandler = originalhandler;
      }

      #endregion

      #region Properties

      public EventHandler<WindowsMessageEventArgs> Handler
      {
        get { return myHandler; }
      }

      public WindowsMessages Message
      {
        get { return myMessage; }
      }

      public Delegate OriginalHandler
      {
        get { return myOriginalHandler; }
      }

      public IntPtr OriginalTarget
      {
        get { return myOriginalTarget; }
      }

      public IntPtr Target
      {
        get { return myTarget; }
      }

      #endregion

      #region Methods

      /// <summary>
      /// Writes one WMHookEntry element: both handles in hex, then for each delegate its bound
      /// instance with its type name and its method, or &lt;NULL&gt; when either is missing.
      /// </summary>
      public void Dump(XmlWriter writer)
      {
        writer.WriteStartElement("WMHookEntry");
        writer.WriteAttributeString("Target", myTarget.ToString("X8"));
        writer.WriteAttributeString("OriginalTarget", myOriginalTarget.ToString("X8"));
        writer.WriteAttributeString("Message", myMessage.ToString());
        writer.WriteAttributeString("Handler.Instance",
          myHandler.Target != null ? myHandler.Target + ":" + myHandler.Target.GetType().FullName : "<NULL>");
        writer.WriteAttributeString("Handler.Member",
          myHandler.Method != null ? myHandler.Method.ToString() : "<NULL>");
        writer.WriteAttributeString("OriginalHandler.Instance",
          myOriginalHandler.Target != null ? myOriginalHandler.Target + ":" + myOriginalHandler.Target.GetType().FullName : "<NULL>");
        writer.WriteAttributeString("OriginalHandler.Member",
          myOriginalHandler.Method != null ? myOriginalHandler.Method.ToString() : "<NULL>");
        writer.WriteEndElement();
      }

      /// <summary>
      /// Renders the Dump output into a string using the shared writer settings.
      /// </summary>
      public override string ToString()
      {
        var sb = new StringBuilder();
        using (XmlWriter writer = XmlWriter.Create(sb, XmlWriterEx.WriterSettings))
          Dump(writer);
        return sb.ToString();
      }

      #endregion
    }

    public class Message
    {
      #region Fields

      [NotNull] private readonly WindowsMessages myMessage;
      [NotNull] private readonly Window myWindow;

      #endregion

      /// <summary>
      /// Built only through MessagesCollection, and only on the owner's dispatcher thread;
      /// AssertAccess enforces this.
      /// </summary>
      internal Message([NotNull] Window window, WindowsMessages message)
      {
        if (window == null) throw new ArgumentNullException("window");
        window.Owner.Dispatcher.AssertAccess();

        myWindow = window;
        myMessage = message;
      }

      #region Events and Event Invocation

      /// <summary>
      /// Adding registers on the window and on every ancestor it has at the moment of the call, so
      /// the handler also fires for messages sent to those ancestors. Later reparenting is not
      /// reflected.
      /// </summary>
      [Obsolete("This does not track changes in window parenting. Advise the specific message of ALL windows and filter to only parents of the required window.")]
      public event EventHandler<WindowsMessageEventArgs> ReceivedIncludingParents
      {
        add
        {
          Owner.AddRemoveMessageHandler(myWindow.Handle, Code, value, value, true, AddRemove.Add);
        }
        remove
        {
          Owner.AddRemoveMessageHandler(myWindow.Handle, Code, value, value, true, AddRemove.Remove);
        }
      }

      /// <summary>
      /// The same delegate is passed as both Handler and OriginalHandler, and ancestors are
      /// excluded.
      /// </summary>
      [Obsolete("Use Advise with lifetime.")]
      public event EventHandler<WindowsMessageEventArgs> Received
      {
        add
        {
          Owner.AddRemoveMessageHandler(myWindow.Handle, Code, value, value, false, AddRemove.Add);
        }
        remove
        {
          Owner.AddRemoveMessageHandler(myWindow.Handle, Code, value, value, false, AddRemove.Remove);
        }
      }

      /// <summary>
      /// Pairs the registration with an unregistration tied to the lifetime, both using the same
      /// delegate. Matching is by Handler, so removal finds exactly this entry.
      /// </summary>
      public void Advise([NotNull] Lifetime lifetime, [NotNull] EventHandler<WindowsMessageEventArgs> args)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (args == null) throw new ArgumentNullException("args");

        lifetime.AddBracket(
          () => Owner.AddRemoveMessageHandler(myWindow.Handle, Code, args, args, false, AddRemove.Add),
          () => Owner.AddRemoveMessageHandler(myWindow.Handle, Code, args, args, false, AddRemove.Remove)
          );
      }

      #endregion

      #region Properties

      public WindowsMessages Code
      {
        get { return myMessage; }
      }

      [NotNull]
      public WindowsMessageHook Owner
      {
        get { return myWindow.Owner; }
      }

      [NotNull]
      public Window Window
      {
        get { return myWindow; }
      }

      #endregion
    }

    public class MessagesCollection
    {
      #region Fields

      [NotNull] private readonly Window myWindow;

      #endregion

      internal MessagesCollection([NotNull] Window window)
      {
        if (window == null) throw new ArgumentNullException("window");
        window.Owner.Dispatcher.AssertAccess();

        myWindow = window;
      }

      [NotNull] public Message All
      {
        // Message code zero is looked up as WM_NULL in OnHookedMessage, where it matches every
        // message.
        get { return new Message(Window, (WindowsMessages) 0); }
      }

      [NotNull] public Message this[WindowsMessages message]
      {
        get { return new Message(Window, message); }
      }

      [NotNull] public Window Window
      {
        get { return myWindow; }
      }
    }

    /// <summary>
    /// Wraps a handle for the owner hook. Handle zero, which only WindowsCollection.All produces,
    /// stands for every window.
    /// </summary>
    public class Window : IWin32Window
    {
      #region Fields

      [NotNull] private readonly WindowsMessageHook myOwner;
      [NotNull] private readonly IntPtr myWindow;

      #endregion

      internal Window([NotNull] WindowsMessageHook owner, IntPtr window)
      {
        if (owner == null) throw new ArgumentNullException("owner");
        owner.Dispatcher.AssertAccess();

        myOwner = owner;
        myWindow = window;
      }

      /// <summary>
      /// Forwards to AddRemoveMoveWindowHandler, which wraps the handler as a WM_MOVE handler that
      /// also listens on ancestors.
      /// </summary>
      public event EventHandler<WindowMovedEventArgs> VisualPositionChanged
      {
        add
        {
          Owner.AddRemoveMoveWindowHandler(Handle, value, AddRemove.Add);
        }
        remove
        {
          Owner.AddRemoveMoveWindowHandler(Handle, value, AddRemove.Remove);
        }
      }

      [NotNull] public MessagesCollection Messages
      {
        // Each access creates a new wrapper; wrappers hold no state beyond the window.
        get { return new MessagesCollection(this); }
      }

      public WindowsMessageHook Owner
      {
        get { return myOwner; }
      }

      #region Implementation of IWin32Window

      public IntPtr Handle
      {
        get { return myWindow; }
      }

      #endregion
    }

    public class WindowsCollection
    {
      #region Fields

      [NotNull] private readonly WindowsMessageHook myOwner;

      #endregion

      internal WindowsCollection([NotNull] WindowsMessageHook owner)
      {
        if (owner == null) throw new ArgumentNullException("owner");
        owner.Dispatcher.AssertAccess();

        myOwner = owner;
      }

      /// <summary>
      /// The zero handle is the key under which OnHookedMessage looks up handlers that apply to
      /// every window.
      /// </summary>
      public Window All
      {
        get { return new Window(myOwner, IntPtr.Zero); }
      }

      [NotNull] public Window this[[NotNull] IWin32Window window]
      {
        get
        {
          if (window == null) throw new ArgumentNullException("window");

          return this[window.Handle];
        }
      }

      [NotNull] public Window this[IntPtr windowhandle]
      {
        get
        {
          // Zero is rejected here, so only All can produce the all-windows wrapper.
          if (windowhandle == IntPtr.Zero)
            throw new ArgumentOutOfRangeException("windowhandle", windowhandle, "The window handle must not be Null.");
          return new Window(myOwner, windowhandle);
        }
      }

      [NotNull] public unsafe Window this[[NotNull] void* windowhandle]
      {
        get { return this[(IntPtr) windowhandle]; }
      }
    }

    [NotNull]
    public WindowsCollection Windows
    {
      get { return new WindowsCollection(this); }
    }

    /// <summary>
    /// Non-null exactly while myHookEntries has entries; HookUnhook restores this after every
    /// change.
    /// </summary>
    protected WindowsHook myHook;

    /// <summary>
    /// Handle → message → entries. Empty arrays and empty inner dictionaries are pruned, so Count
    /// == 0 means there are no registrations at all.
    /// </summary>
    protected readonly Dictionary<IntPtr, Dictionary<WindowsMessages, WindowsMessageHookEntry[]>> myHookEntries =
      new Dictionary<IntPtr, Dictionary<WindowsMessages, WindowsMessageHookEntry[]>>(IntPtrEqualityComparer.Instance);

    /// <summary>
    /// Captured at construction. All registration state belongs to this thread, and hook callbacks
    /// arriving on other threads are ignored.
    /// </summary>
    public readonly JetDispatcher Dispatcher = JetDispatcher.CurrentDispatcher;

    /// <summary>
    /// Any exception during enumeration, such as a failed access assertion on a foreign thread, is
    /// written as an Exception element instead of being thrown.
    /// </summary>
    public void Dump(XmlWriter writer)
    {
      writer.InElement("WindowsMessagesHook", () => {
        try
        {
          writer.InElement("Hook", () => writer.Attr("On", myHook != null));
          writer.InElement("WMHookEntries", () => {
            writer.Attr("Count", myHookEntries.Count);
            EnumAllEntries().ForEach(entry => entry.Dump(writer));
          });
        }
        catch (Exception exc)
        {
          writer.WriteElementString("Exception", ExceptionRenderer.RenderException(exc).FullText);
        }
      });
    }

    public string DumpToXaml()
    {
      var sb = new StringBuilder();
      using (XmlWriter writer = XmlWriter.Create(sb, XmlWriterEx.WriterSettings))
        Dump(writer);
      return sb.ToString();
    }

    public void RemoveAll([NotNull] object owner)
    {
      Dispatcher.AssertAccess();

      // Matches the instance the caller's delegate was bound to, by reference. ToList takes a
      // snapshot first, because each removal changes the dictionaries being enumerated.
      EnumAllEntries().Where(
        sample => ReferenceEquals(sample.OriginalHandler.Target, owner)).ToList().ForEach(
          entry => AddRemoveHookEntry(entry, AddRemove.Remove));
    }

    /// <summary>
    /// Finds or creates the bucket for the entry's target and message, unions or subtracts the
    /// entry, prunes empty levels, then calls HookUnhook so the hook is installed or removed to
    /// match.
    /// </summary>
    protected void AddRemoveHookEntry([NotNull] WindowsMessageHookEntry entry, AddRemove addremove)
    {
      if (entry == null) throw new ArgumentNullException("entry");
      Dispatcher.AssertAccess();

      Dictionary<WindowsMessages, WindowsMessageHookEntry[]> targethandlers;
      // An inner dictionary is created even on Remove; if it stays empty, the pruning below drops
      // it again.
      if (!myHookEntries.TryGetValue(entry.Target, out targethandlers))
        myHookEntries[entry.Target] = targethandlers =
          new Dictionary<WindowsMessages, WindowsMessageHookEntry[]>(WindowsMessagesEqualityComparer.Instance);

      WindowsMessageHookEntry[] entries = targethandlers.TryGetValue(entry.Message, EmptyArray<WindowsMessageHookEntry>.Instance);

      switch (addremove)
      {
        case AddRemove.Add:
          // Both set operations are given myCompareHookEntriesByHandler, so entries count as equal
          // when their Handler delegates are equal, regardless of target or original handler.
          entries = entries.ArrayUnion(entry, myCompareHookEntriesByHandler);
          break;
        case AddRemove.Remove:
          entries = entries.ArrayExcept(entry, myCompareHookEntriesByHandler);
          break;
        default:
          throw new ArgumentOutOfRangeException("addremove");
      }

      targethandlers[entry.Message] = entries;

      // Pruning here keeps myHookEntries.Count at zero once nothing is registered, and HookUnhook
      // relies on that.
      if (entries.IsEmpty())
      {
        targethandlers.Remove(entry.Message);
        if (targethandlers.IsEmpty())
        {
          myHookEntries.Remove(entry.Target);
        }
      }

      HookUnhook();
    }

    /// <summary>
    /// Lazy query over the live dictionaries; callers that modify them while iterating must
    /// materialize the results first.
    /// </summary>
    protected IEnumerable<WindowsMessageHookEntry> EnumAllEntries()
    {
      Dispatcher.AssertAccess();

      return myHookEntries.Values.SelectMany(messages => messages.Values).SelectMany(entries => entries);
    }

    protected void HookUnhook()
    {
      if (myHookEntries.Count == 0)
      {
        if (myHook == null)
          return;

        myHook.Dispose();
        myHook = null;
        Dispatcher.AssertAccess();
      }
      else
      {
        if (myHook != null) return;
        Dispatcher.AssertAccess();
        // WH_CALLWNDPROCRET runs after the window procedure has processed the message, so the
        // structure already carries its lResult.
        myHook = new WindowsHook(HookType.WH_CALLWNDPROCRET, OnHookedMessage);
      }
    }

    /// <summary>
    /// Always returns true, so the hook keeps listening. Calls from threads other than the
    /// dispatcher's are passed through untouched.
    /// </summary>
    protected unsafe bool OnHookedMessage(object sender, HookEventArgs args)
    {
      if (!Dispatcher.CheckAccess())
        return true;

      CWPRETSTRUCT* pCwp = args.GetCwpRetStruct();

      Dictionary<WindowsMessages, WindowsMessageHookEntry[]> targethandlers;
      // Example: WM_MOVE sent to handle H collects four lists, in order: H/WM_MOVE, H/WM_NULL,
      // zero/WM_MOVE, zero/WM_NULL. Missing levels stay as empty arrays.
      myHookEntries.TryGetValue((IntPtr) pCwp->hwnd, out targethandlers);
      Dictionary<WindowsMessages, WindowsMessageHookEntry[]> allthandlers;
      myHookEntries.TryGetValue(IntPtr.Zero, out allthandlers);

      if (targethandlers == null && allthandlers == null)
        return true; // Keep listening!

      WindowsMessageHookEntry[] specificentriesIn = EmptyArray<WindowsMessageHookEntry>.Instance;
      WindowsMessageHookEntry[] allentriesIn = EmptyArray<WindowsMessageHookEntry>.Instance;
      WindowsMessageHookEntry[] specificentriesOut = EmptyArray<WindowsMessageHookEntry>.Instance;
      WindowsMessageHookEntry[] allentriesOut = EmptyArray<WindowsMessageHookEntry>.Instance;

      if (targethandlers != null)
      {
        WindowsMessageHookEntry[] entries;
        targethandlers.TryGetValue((WindowsMessages) pCwp->message, out entries);
        if (entries != null)
          specificentriesIn = entries;
        targethandlers.TryGetValue(WindowsMessages.WM_NULL, out entries);
        if (entries != null)
          allentriesIn = entries;
      }

      if (allthandlers != null)
      {
        WindowsMessageHookEntry[] entries;
        allthandlers.TryGetValue((WindowsMessages) pCwp->message, out entries);
        if (entries != null)
          specificentriesOut = entries;
        allthandlers.TryGetValue(WindowsMessages.WM_NULL, out entries);
        if (entries != null)
          allentriesOut = entries;
      }

      // The event args are built only when at least one list is non-empty, so unwatched messages
      // cost two dictionary lookups.
      if (specificentriesIn.Length > 0 || allentriesIn.Length > 0 || specificentriesOut.Length > 0 || allentriesOut.Length > 0)
      {
        // One args object is shared by every handler, so a handler sees any LResult set by earlier
        // handlers in the order above.
        var handlerargs = new WindowsMessageEventArgs(this, pCwp);
        for (int i = 0; i < 4; i++)
        {
          WindowsMessageHookEntry[] handlers;
          switch (i)
          {
            case 0:
              handlers = specificentriesIn;
              break;
            case 1:
              handlers = allentriesIn;
              break;
            case 2:
              handlers = specificentriesOut;
              break;
            case 3:
              handlers = allentriesOut;
              break;
            default:
              throw new InvalidOperationException();
          }

          foreach (WindowsMessageHookEntry entry in handlers)
          {
            try
            {
              // Each handler's exception is logged and swallowed, so one failing handler neither
              // skips the rest nor escapes into the hook.
              entry.Handler(this, handlerargs);
            }
            catch (Exception exc)
            {
              Logger.LogException(exc);
            }
          }
        }
        // The final LResult, after all handlers have run, replaces the result in the hooked
        // message.
        pCwp->lResult = handlerargs.LResult;
      }

      return true; // Keep listening!
    }

    /// <summary>
    /// Drops every registration at once; HookUnhook then disposes the hook.
    /// </summary>
    protected void RemoveAll()
    {
      Dispatcher.AssertAccess();

      myHookEntries.Clear();
      HookUnhook();
    }

    internal void AddRemoveMessageHandler(IntPtr window, WindowsMessages message,
      [NotNull] EventHandler<WindowsMessageEventArgs> handler, [NotNull] Delegate handlerOriginal, bool includeparents, AddRemove addremove)
    {
      if (handler == null) throw new ArgumentNullException("handler");
      if (handlerOriginal == null) throw new ArgumentNullException("handlerOriginal");
      // Walking ancestors needs a real window; the all-windows handle zero has no parents.
      if (includeparents && window == IntPtr.Zero)
        throw new InvalidOperationException(
            string.Format("You must specify a window if you'd like to listen to the parent messages. “All windows” is not valid in this case."));
      Dispatcher.AssertAccess();

      // The base entry always targets the window itself, with Target equal to OriginalTarget.
      AddRemoveHookEntry(new WindowsMessageHookEntry(window, window, message, handler, handlerOriginal), addremove);

      if (includeparents)
      {
        switch (addremove)
        {
          case AddRemove.Add:
            IntPtr parenthwnd = window;
            // Walks GA_PARENT ancestors until GetAncestor returns zero. For a window W inside P,
            // this adds entries targeting P and each further ancestor, all with OriginalTarget W.
            while ((parenthwnd = Win32Declarations.GetAncestor(parenthwnd, GetAncestorFlags.GA_PARENT)) != IntPtr.Zero)
              AddRemoveHookEntry(new WindowsMessageHookEntry(parenthwnd, window, message, handler, handlerOriginal), addremove);
            break;
          case AddRemove.Remove:
            (from entry in EnumAllEntries()
              where entry.OriginalTarget == window && entry.Message == message && entry.Handler == handler
              select entry).ToList().ForEach(entry => AddRemoveHookEntry(entry, addremove));
            break;
          default:
            throw new ArgumentOutOfRangeException("addremove");
        }
      }
    }

    internal unsafe void AddRemoveMoveWindowHandler(IntPtr window, EventHandler<WindowMovedEventArgs> handler, AddRemove addremove)
    {
      // A new wrapper delegate is made on each call; removal looks up the wrapper made at Add time,
      // since entries are matched by Handler.
      EventHandler<WindowsMessageEventArgs> wmHandler =
        (sender, args) => handler(this, new WindowMovedEventArgs(this, new Win32Window(args.HWnd), (Point) (POINT) args.LParam));
      // On Remove, the wrapper stored at Add time is found by comparing OriginalHandler with the
      // caller's handler. The new wrapper is used only when no such entry exists.
      if (addremove == AddRemove.Remove)
        wmHandler = EnumAllEntries().Where(entry => entry.Target == window && entry.OriginalTarget == window &&
          entry.Message == WindowsMessages.WM_MOVE && Equals(entry.OriginalHandler, handler)).Select(entry => entry.Handler).FirstOrDefault() ?? wmHandler;
      // Parents are included, so moves delivered to ancestors of the window are also reported.
      AddRemoveMessageHandler(window, WindowsMessages.WM_MOVE, wmHandler, handler, true, addremove);
    }

    #region IDisposable Members

    /// <summary>
    /// When called from Dispose, this asserts the dispatcher thread and suppresses the finalizer
    /// after clearing. From the finalizer, only the clearing runs.
    /// </summary>
    private void Dispose(bool flag)
    {
      if (flag)
        Dispatcher.AssertAccess();

      RemoveAll();

      if (flag)
        GC.SuppressFinalize(this);
    }

    ~WindowsMessageHook()
    {
      // On the finalizer thread flag is false, so the dispatcher check is skipped; RemoveAll still
      // checks access and may throw there, so such an exception is logged instead of escaping.
      try
      {
        Dispose(false);
      }
      catch (Exception exc)
      {
        Logger.LogException(exc);
      }

      // Reaching the finalizer means Dispose was never called, because Dispose(true) suppresses
      // finalization; this is logged on every such run.
      Logger.LogError("FATAL ERROR: The Windows Message Hook has not been disposed of.");
    }

    #endregion

    public override string ToString()
    {
      // Counts all registered entries, including the per-ancestor copies; this asserts dispatcher
      // access.
      return string.Format("{0}({1})", GetType().Name, EnumAllEntries().Count());
    }

    /// <summary>
    /// Equality and hash use only Handler. Default delegate equality compares target and method, so
    /// the same method bound to the same instance counts as a duplicate.
    /// </summary>
    private static readonly IEqualityComparer<WindowsMessageHookEntry> myCompareHookEntriesByHandler =
      new EqualityComparer<WindowsMessageHookEntry>(
        (α, β) => EqualityComparer<EventHandler<WindowsMessageEventArgs>>.Default.Equals(α.Handler, β.Handler),
        α => EqualityComparer<EventHandler<WindowsMessageEventArgs>>.Default.GetHashCode(α.Handler));

    #region IDisposable Members

    /// <summary>
    /// Asserts the dispatcher thread, clears every registration and unhooks.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }

    #endregion
  }

  /// <summary>
  /// Payload for VisualPositionChanged: the hook manager, the window that received WM_MOVE, and the
  /// point taken from lParam.
  /// </summary>
  public class WindowMovedEventArgs : EventArgs
  {
    #region Fields

    private readonly WindowsMessageHook myHookman;
    private readonly Point myLocation;
    [NotNull] private readonly IWin32Window myWindow;

    #endregion

    public WindowMovedEventArgs([NotNull] WindowsMessageHook hookman, [NotNull] IWin32Window window, Point location)
    {
      if (hookman == null) throw new ArgumentNullException("hookman");
      if (window == null) throw new ArgumentNullException("window");

      myHookman = hookman;
      myWindow = window;
      myLocation = location;
    }

    [NotNull]
    public WindowsMessageHook HookManager
    {
      get { return myHookman; }
    }

    public Point Location
    {
      get { return myLocation; }
    }

    [NotNull]
    public IWin32Window Window
    {
      get { return myWindow; }
    }

    [CanBeNull]
    public Control GetWindowAsControl()
    {
      // Control.FromHandle returns null when the handle does not belong to a Windows Forms control
      // in this process.
      return Control.FromHandle(Window.Handle);
    }
  }

  /// <summary>
  /// Copy of one hooked CWPRETSTRUCT. Only LResult is writable; OnHookedMessage copies it back
  /// after every handler has run.
  /// </summary>
  public class WindowsMessageEventArgs : EventArgs
  {
    #region Fields

    public readonly unsafe void* HWnd;
    [NotNull] public readonly WindowsMessageHook HookManager;
    public readonly IntPtr LParam;
    public IntPtr LResult;
    public readonly WindowsMessages Message;
    public readonly IntPtr WParam;

    #endregion

    #region Constructors

    public unsafe WindowsMessageEventArgs([NotNull] WindowsMessageHook hookman, [NotNull] CWPRETSTRUCT* pMessage)
    {
      if (hookman == null) throw new ArgumentNullException("hookman");
      // The pointer is checked for null by comparing it with zero.
      if ((IntPtr) pMessage == IntPtr.Zero) throw new ArgumentNullException("pMessage");

      HookManager = hookman;
      HWnd = pMessage->hwnd;
      Message = (WindowsMessages) pMessage->message;
      WParam = pMessage->wParam;
      LParam = pMessage->lParam;
      LResult = pMessage->lResult;
    }

    #endregion
  }
}
