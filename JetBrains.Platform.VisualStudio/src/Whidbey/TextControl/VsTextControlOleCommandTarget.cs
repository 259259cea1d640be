/*
 * Intercepts the OLE commands Visual Studio sends to one text control by inserting itself into
 * that control's command filter chain, with the next target kept in myOldCommandTarget. Exec fires
 * BeforeDelegateToTypingHandlers, then sends typed characters to the typing handlers and mapped
 * editor commands to actions; anything they decline goes to the old target. While a handler runs,
 * a closure that re-runs the original command in VS sits on a stack, so DelegateToVs can hand the
 * command back on request. After each Exec, Promote re-registers the filter in a fresh lifetime.
 * QueryStatus is always forwarded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.DataContext;
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.DocumentModel.Impl;
using JetBrains.TextControl;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Annotations;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
/// <summary>
/// TextControlOleCommandTarget implements IOleCommandTarget.  
/// This interface is used for command handling at the application 
/// object model (Microsoft Visual Studio .NET only) level. 
/// The best way to grasp how TextControlOleCommandTarget works is to learn about the IOleCommandTarget interface.
/// </summary>
public class VsTextControlOleCommandTarget : IOleCommandTarget
{
  /// <summary>
  /// Each filter registration lives in one lifetime of this sequence; starting the next one ends
  /// the previous one.
  /// </summary>
  private readonly SequentialLifetimes myCommandFilterSequence;
  /// <summary>
  /// Set when the owning lifetime ends, after which Promote makes no new registration.
  /// </summary>
  private bool myIsDisposed;
  private readonly Lifetime myLifetime;
  private readonly IShellLocks myLocks;
  /// <summary>
  /// Makes a nested Promote call a no-op while one is already running.
  /// </summary>
  private readonly LocalReentrancyGuard myLocalReentrancyGuardPromote = new LocalReentrancyGuard();
  /// <summary>
  /// Filled by PushOleCommandFilter on each promotion; commands not handled here and all status
  /// queries go to it.
  /// </summary>
  private IOleCommandTarget myOldCommandTarget;
  private readonly VsTextControlCommon myTextControl;
  private readonly TextControlTypingHandlers myTextControlTypingHandlers;
  /// <summary>
  /// Trail of pushes, pops and delegations, trimmed to the last 16 entries after every handler run.
  /// </summary>
  private readonly LinkedList<string> myRegisterDelegateBackToVsLog = new LinkedList<string>();
  /// <summary>
  /// Each closure re-runs one command in VS; the top one belongs to the innermost handler that is
  /// still running.
  /// </summary>
  private readonly Stack<Action> myRegisteredDelegateBackToVsHandlers = new Stack<Action>();
  [NotNull]
  public readonly ISignal<CancelEventArgs> BeforeDelegateToTypingHandlers;
  /// <summary>
  /// True only while ExecDelegateBackToVs is calling the old target.
  /// </summary>
  public readonly IProperty<bool> IsDelegatingBackToVs = new Property<bool>("VsTextControlOleCommandTarget.IsDelegatingBackToVs");
  private readonly VsActionManager myVsActionManager;
  private readonly VsCommandProcessor myVsCommandProcessor;

  [Guard(Rgc.Writing)]
  internal VsTextControlOleCommandTarget(Lifetime lifetime,
                                         [NotNull] VsTextControlCommon textControl,
                                         TextControlTypingHandlers textControlTypingHandlers,
                                         VsCommandProcessor vsCommandProcessor,
                                         IShellLocks locks,
                                         VsActionManager vsActionManager)
  {
    if (textControl == null) throw new ArgumentNullException("textControl");
    myTextControl = textControl;
    myLifetime = lifetime;
    myTextControlTypingHandlers = textControlTypingHandlers;
    myVsCommandProcessor = vsCommandProcessor;
    myLocks = locks;
    myVsActionManager = vsActionManager;

    BeforeDelegateToTypingHandlers = new Signal<CancelEventArgs>(lifetime, "BeforeDelegateToTypingHandlers");
    myCommandFilterSequence = new SequentialLifetimes(lifetime);
    // Called last so the first registration is made with every field already set.
    Promote();
    lifetime.AddAction(() => myIsDisposed = true);
  }

  public bool CanDelegateToVs()
  {
    // True only while some handler started by WithRegisteredDelegateBackToVsHandler is still
    // running.
    return myRegisteredDelegateBackToVsHandlers.Any();
  }

  /// <summary>
  /// Runs the top closure without popping it; the pop is left to
  /// WithRegisteredDelegateBackToVsHandler when its handler returns. With an empty stack it only
  /// logs.
  /// </summary>
  public void DelegateToVs()
  {
    if (myRegisteredDelegateBackToVsHandlers.IsEmpty())
    {
      Logger.LogException(CreateExceptionWithRegisteredDelegatesLog("Cannot delegate the command execution back to Visual Studio because there're no pending executions."));
    }
    else
    {
      myRegisterDelegateBackToVsLog.AddLast("Before delegating to VS, " + myRegisteredDelegateBackToVsHandlers.Count + " items on stack.");
      Action lastPushedHandler = myRegisteredDelegateBackToVsHandlers.Peek();
      Logger.Catch(lastPushedHandler);
      myRegisterDelegateBackToVsLog.AddLast("After delegating to VS, " + myRegisteredDelegateBackToVsHandlers.Count + " items on stack.");
    }
  }

  Exception CreateExceptionWithRegisteredDelegatesLog(string message)
  {
    return new LoggerException(message);
  }

  /// <summary>
  /// Execute the command right now, don't relegate the call any further.
  /// Instead specify we have already typed something, this will prevent us from exposing what we have typed to VS again.
  /// </summary>
  [Guard(Rgc.Writing)]
  void ExecDelegateBackToVs(string sCommandName, CommandID commandid, OLECMDEXECOPT nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
  {
    ((DocumentBase) myTextControl.Document).ExpectCallbacksFromUnderlyingStore(() =>
    myVsCommandProcessor.WithCommand(sCommandName, () =>
    {
      // Access violations and SEH exceptions from the native target are logged silently rather
      // than thrown into the handler that asked for delegation.
      try
      {
        using (IsDelegatingBackToVs.PushValue(true))
        {
          var guid = commandid.Guid;
          // IsDelegatingBackToVs goes back to its earlier value before the sync below.
          myOldCommandTarget.Exec(ref guid, (uint) commandid.ID, (uint) nCmdexecopt, pvaIn, pvaOut);
        }
        // The sync runs right away, so the handler that asked for delegation sees the buffer
        // changes VS just made.
        myTextControl.SyncToVsGuarded();
      }
      catch (AccessViolationException e)
      {
        Logger.LogExceptionSilently(e);
      }
      catch (SEHException e)
      {
        Logger.LogExceptionSilently(e);
      }
    }));
  }

  /// <summary>
  /// Runs the default OleCommandTarget with the editor's check for a read only selection.
  /// </summary>
  int ExecOldCommandTarget([NotNull] CommandID commandid, IntPtr pvaIn, uint nCmdexecopt, IntPtr pvaOut)
  {
    if (commandid == null) throw new ArgumentNullException("commandid");
    // If the document is in read only mode nothing will be typed by the following command anyways.
    var result = 0;
    // Any other exception is logged, and the method returns 0, which is S_OK, the same as when an
    // access violation was swallowed.
    try
    {
      ((DocumentBase) myTextControl.Document).ExpectCallbacksFromUnderlyingStore(() =>
      {
        try
        {
          if (myOldCommandTarget == null)
            throw new InvalidOperationException("Old OLE Command target is unexpectedly Null.");
          var guid = commandid.Guid;
          result = myOldCommandTarget.Exec(ref guid, (uint) commandid.ID, nCmdexecopt, pvaIn, pvaOut);
          // Here the sync goes through ExecuteOrQueue on this target's lifetime, so it may run
          // later rather than inline.
          myLocks.ExecuteOrQueue(myLifetime, "ExecOldCommandTarget::UpdateModel", myTextControl.SyncToVsGuarded);
        }
        catch (AccessViolationException e)
        {
          Logger.LogExceptionSilently(e);
        }
        catch (SEHException e)
        {
          Logger.LogExceptionSilently(e);
        }
      });
    }
    catch (Exception e)
    {
      Logger.LogException(e);
    }

    return result;
  }

  [Guard(Rgc.Invariant)]
  void Promote()
  {
    // The previous registration is ended before the next push, so at most one registration of this
    // target is live, and myOldCommandTarget is refreshed each time.
    myLocalReentrancyGuardPromote.TryExecute(() =>
    {
      myCommandFilterSequence.TerminateCurrent();
      // After disposal the last registration is still ended, but no new one is made.
      if (myIsDisposed) return;
      myCommandFilterSequence.Next(lifeNextPromotion => myTextControl.PushOleCommandFilter(lifeNextPromotion, this, out myOldCommandTarget));
    });
  }

  /// <param name="FExecDelegateBackToVs"> We need to intercept delegation back to VS in certain cases,
  /// so we get a chance to prepare ReSharper's PSI tree before allowing the typing to be propagated to VS. </param>
  /// <returns> true if typing was successfully delegated. false otherwise. </returns>
  [Guard(Rgc.Writing)]
  bool TryDelegateToTypingHandlers(bool bIsTyping, CommandID commandid, IntPtr pvaIn, Action<string> FExecDelegateBackToVsClosed)
  {
    // Both paths run under the shell read lock.
    using (myLocks.UsingReadLock())
    {
      return bIsTyping
               ? TryDelegateToTypingHandlers_Typing(pvaIn, FExecDelegateBackToVsClosed)
               : TryDelegateToTypingHandlers_NonTyping(commandid, FExecDelegateBackToVsClosed);
    }
  }

  [Guard(Rgc.Writing)]
  bool TryDelegateToTypingHandlers_NonTyping(CommandID commandid, Action<string> FExecDelegateBackToVs)
  {
    // A command with no mapped action id is left to VS.
    var actionID = VsEditorCommands.GetActionID(commandid);
    if (actionID == null) return false;

    var action = myVsActionManager.GetExecutableAction(actionID);
    // sync VS buffer changes to ReSharper's PSI.
    myTextControl.SyncToVsGuarded();
    // The update check runs after the sync so it sees current text; false leaves the command to
    // VS.
    var realResult = myVsActionManager.UpdateAction(action);

    if (!realResult)
      // We can't execute the command that the user has invoked at the moment
      return false;

    // The action runs with a closure for this action id on the stack, so a handler reached from it
    // can send the command back to VS.
    WithRegisteredDelegateBackToVsHandler(actionID, FExecDelegateBackToVs, () => myVsActionManager.ExecuteActionUnsafe(action));
    return true;
  }

  [Guard(Rgc.Writing)]
  bool TryDelegateToTypingHandlers_Typing(IntPtr pvaIn, Action<string> FExecDelegateBackToVs)
  {
    // A document with read-only regions skips the typing handlers and gets VS's own handling.
    if (myTextControl.Document.ContainsReadOnlyRegions())
      return false;

    // sync VS buffer changes to ReSharper's PSI; required before passing user's typing to ReSharper
    myTextControl.SyncToVsGuarded();

    // The VARIANT at pvaIn holds the typed character. A number too large for a char, such as
    // 70000, throws OverflowException and is left to VS; other conversion errors reach the catch
    // in Exec, which also leaves the command to VS.
    object o = Marshal.GetObjectForNativeVariant(pvaIn);
    char c;
    try
    {
      c = Convert.ToChar(o);
    }
    catch (OverflowException e)
    {
      Logger.LogExceptionSilently(e);
      return false;
    }

    // The character is captured here, and typing runs with the name "Typing" on the stack.
    Action FDoType = () => myTextControlTypingHandlers.Type(myTextControl, c);
    ((DocumentBase) myTextControl.Document).ExpectCallbacksFromUnderlyingStore(() => WithRegisteredDelegateBackToVsHandler("Typing", FExecDelegateBackToVs, FDoType));
    return true;
  }

  /// <summary>
  /// Pushes a closure binding sCommandName to FExecDelegateBackToVs, runs FRun, and pops in
  /// finally, so the stack depth matches the number of nested runs in progress.
  /// </summary>
  void WithRegisteredDelegateBackToVsHandler([NotNull] string sCommandName, [NotNull] Action<string> FExecDelegateBackToVs, [NotNull] Action FRun)
  {
    if (sCommandName == null) throw new ArgumentNullException("sCommandName");
    if (FExecDelegateBackToVs == null) throw new ArgumentNullException("FExecDelegateBackToVs");
    if (FRun == null) throw new ArgumentNullException("FRun");

    Action FClosed = () => FExecDelegateBackToVs(sCommandName);
    // In the log, '^' shows the count before and after the push, and 'v' the count before and
    // after the pop.
    myRegisterDelegateBackToVsLog.AddLast(string.Format("Pushing {0}, {1}^{2} items.", sCommandName.QuoteIfNeeded(), myRegisteredDelegateBackToVsHandlers.Count, myRegisteredDelegateBackToVsHandlers.Count + 1));
    myRegisteredDelegateBackToVsHandlers.Push(FClosed);
    try
    {
      try
      {
        // Errors from FRun are logged, not rethrown, so the caller still reports the command as
        // handled.
        FRun();
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }
    finally
    {
      myRegisterDelegateBackToVsLog.AddLast(string.Format("Popping {0}, {1}v{2} items.", sCommandName.QuoteIfNeeded(), myRegisteredDelegateBackToVsHandlers.Count, myRegisteredDelegateBackToVsHandlers.Count - 1));
      if (myRegisteredDelegateBackToVsHandlers.Count != 0)
      {
        var popped = myRegisteredDelegateBackToVsHandlers.Pop();
        // A reference check confirms that the popped closure is the one pushed here; a mismatch is
        // only logged, and the popped item is not restored.
        if (!ReferenceEquals(FClosed, popped))
          Logger.LogException(CreateExceptionWithRegisteredDelegatesLog("The delegate we have just popped differs from the delegate we once pushed."));
      }
      else
        Logger.LogException(CreateExceptionWithRegisteredDelegatesLog("Tried to pop a delegate, but the stack was empty."));
      // Removes entries from the front until 16 remain, with at most 4096 removals per call; with
      // 20 entries, 4 are removed.
      for (int i = 0; i < 4096 && myRegisterDelegateBackToVsLog.Count > 16; i++)
        myRegisterDelegateBackToVsLog.RemoveFirst();
    }
  }

  #region IOleCommandTarget Interface Members

  [Guard(Rgc.Invariant)]
  int IOleCommandTarget.Exec(ref Guid pguidCmdGroupRef, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
  {
    var commandid = new CommandID(pguidCmdGroupRef, (int) nCmdID);
    // Stays false unless the guarded body runs and a handler accepts the command, so skipped or
    // failed runs go to the old target.
    bool handled = false;
    ((IThreading) myLocks).ReentrancyGuard.TryExecute("VsTextControl.Exec", () =>
	  {
      CancelEventArgs eventArgs = new CancelEventArgs(false);
      BeforeDelegateToTypingHandlers.Fire(eventArgs);
      if (eventArgs.Cancel)
        handled = false;
      else
      {
        // --------------------------------------------------------------------
        // Ensure we delegate user's input into ReSharper's typing handlers 
        // now.  Because ReSharper will either handle the command or otherwise
        // delegate the string typed back to Visual Studio using one of the
        // FDoExecDelegateBackToVs delegates.
        // --------------------------------------------------------------------
        try
        {
          // The closure captures this call's own arguments, so a handler can re-run exactly this
          // command in VS.
          bool bIsTyping = VsEditorCommands.IsTyping(commandid);
          bool bReSharperWillHandle = TryDelegateToTypingHandlers(bIsTyping, commandid, pvaIn, sCommandName => ExecDelegateBackToVs(sCommandName, commandid, (OLECMDEXECOPT) nCmdexecopt, pvaIn, pvaOut));
          handled = bReSharperWillHandle;
        }
        catch (Exception e)
        {
          Logger.LogException(e);
          handled = false;
        }
      }
	  });

    int Hr = handled
               ? VSConstants.S_OK
               : ExecOldCommandTarget(commandid, pvaIn, nCmdexecopt, pvaOut);

    // Recreate the command filter lifetime.
    Promote();
    return Hr;
  }

  int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
  {
    // Status queries are not intercepted and go straight to the target below this filter.
    return myOldCommandTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
  }

  #endregion
}
}
