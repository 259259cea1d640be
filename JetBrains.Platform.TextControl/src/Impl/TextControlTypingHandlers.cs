/*
 * Dispatches each typed character through a chain of registered handlers. Handlers sit in an array
 * kept in descending priority order, added and removed by lifetime brackets. Type runs the chain
 * from the lowest-priority end under a read lock and a "Typing" command. Each handler gets a
 * context whose CallNext passes control on toward higher priorities. Commands queued through the
 * contexts are gathered and run after the command ends, still under the read lock. The built-in
 * handler has int.MaxValue priority, so it sits at the front and runs last as the fallback.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.TextControl.Impl
{
  using JetBrains.Util.Lazy;

  [ShellComponent]
  public class TextControlTypingHandlers
  {
    private class TypingHandler
    {
      public Action<ITypingContext> Action { get; set; }
      public int Priority { get; set; }
    }

    public const string TypingCommandID = "Typing";
    private readonly IShellLocks myLocks;
    private readonly ICommandProcessor myCommandProcessor;
    private TypingHandler[] myTypingHandlers = new TypingHandler[] { };

    public TextControlTypingHandlers(Lifetime lifetime, IShellLocks locks, ICommandProcessor commandProcessor)
    {
      myLocks = locks;
      myCommandProcessor = commandProcessor;
      // With maximum priority, this handler is run after every lower-priority one that passes
      // control on by calling CallNext.
      AddTypingHandler(lifetime, StandaloneTextControlTypingHandler, int.MaxValue);
    }

    private static void StandaloneTextControlTypingHandler(ITypingContext typingContext)
    {
      TextControlImpl textControl = typingContext.TextControl as TextControlImpl;
      // For TextControlImpl the character is typed directly and the chain stops here. Otherwise
      // control passes on, which does nothing when no handler lies beyond.
      if (textControl != null)
        textControl.Actions.Type(typingContext.Char);
      else
        typingContext.CallNext();
    }

    public void AddTypingHandler([NotNull] Lifetime lifetime, [NotNull] Action<ITypingContext> FHandler, int priority = 0)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FHandler == null)
        throw new ArgumentNullException("FHandler");

      lifetime.AddBracket(
        () =>
          {
            myLocks.ReentrancyGuard.AssertGuarded();
            TypingHandler typingHandler = new TypingHandler {Action = FHandler, Priority = priority};
            // Keeps the array in descending priority order. A new handler goes before the first
            // entry with lower priority, so it comes after existing ones with equal priority.
            // Example: with [Max, 5, 0], adding 5 gives [Max, 5, 5new, 0], and the run order is 0,
            // 5new, 5, Max.
            if (myTypingHandlers.Length == 0 || myTypingHandlers[myTypingHandlers.Length - 1].Priority >= priority)
            {
              myTypingHandlers = myTypingHandlers.Add(typingHandler);
            }
            else
            {
              // myTypingHandlers.Length > 0
              for (int i = 0; i < myTypingHandlers.Length; i++)
                if (myTypingHandlers[i].Priority < priority)
                {
                  myTypingHandlers = myTypingHandlers.InsertAt(typingHandler, i);
                  break;
                }
            }
          },
        () =>
          {
            myLocks.ReentrancyGuard.AssertGuarded();
            // Removes only the first entry whose delegate equals FHandler, so a delegate
            // registered twice needs both lifetimes to end.
            for (int i = 0; i < myTypingHandlers.Length; i++)
              if (myTypingHandlers[i].Action == FHandler)
              {
                myTypingHandlers = myTypingHandlers.RemoveAt(i);
                break;
              }
          });
    }

    public void Type(ITextControl textControl, char c)
    {
      // Viewers take no typing at all; no lock or command is started.
      if (textControl is TextControlImpl && ((TextControlImpl)textControl).IsViewer)
        return;

      IEnumerable<Action> pendingActions = null;

      Lifetimes.Using(lifetime =>
      {
        // The read lock is bound to the outer lifetime, so it covers both the handler chain and
        // the pending actions that run after it.
        myLocks.AcquireReadLock(lifetime);

        Lifetimes.Using(lifetime1 =>
        {
          // The command and the writable cookie are tied to this inner lifetime and end before
          // pending actions run.
          myCommandProcessor.BeginCommand(lifetime1, TypingCommandID);
          pendingActions = TypingContext.CallFirst(lifetime1, myTypingHandlers, textControl, c, myLocks).PendingActions;
        });

        // Pending actions run after the typing command has ended, in the order the contexts
        // collected them.
        foreach (Action action in pendingActions)
        {
          action();
        }
      });
    }

    private class TypingContext : ITypingContext
    {
      private readonly char myChar;
      private readonly TypingHandler[] myHandlers;
      private readonly int myIndex;
      private readonly Lazy<EnsureWritableResult> myLazyModificationCookie;
      private readonly ITextControl myTextControl;
      private readonly IShellLocks myLocks;
      private readonly List<Action> myPendingActions;

      internal static TypingContext CallFirst(Lifetime lifetime, TypingHandler[] handlers, ITextControl textControl, char ch, IShellLocks locks)
      {
        // The document is made writable at most once per keystroke, and only if some handler calls
        // EnsureWritable. The cookie is disposed when the inner lifetime ends.
        var lazyModificationCookie = Lazy.Of(() => textControl.Document.EnsureWritable().With(cookie => lifetime.AddDispose(cookie)).EnsureWritableResult, true);
        // Starts at the last index, which holds the lowest priority; index 0 is reached last.
        var context = new TypingContext(handlers, handlers.Length - 1, textControl, ch, lazyModificationCookie, locks);
        context.CallNext();
        return context;
      }

      private TypingContext(TypingHandler[] handlers, int index, ITextControl textControl, char ch, Lazy<EnsureWritableResult> lazyModificationCookie, IShellLocks locks)
      {
        myLocks = locks;
        myHandlers = handlers;
        myIndex = index;
        myTextControl = textControl;
        myChar = ch;
        myLazyModificationCookie = lazyModificationCookie;
        myPendingActions = new List<Action>();
      }

      public void CallNext()
      {
        // Below index 0 the chain is exhausted, so calling CallNext from the final handler is
        // harmless.
        if (myIndex < 0)
          return;

        // Only logs the failure; the next handler is still invoked.
        if (myLocks.IsWriteLockHeld)
          Logger.Fail("Typing assist: do not invoke next handler under WriteLock");

        TypingContext context = new TypingContext(myHandlers, myIndex - 1, myTextControl, myChar,
          myLazyModificationCookie, myLocks);
        myHandlers[myIndex].Action(context);
        // Actions the next handler queued, and those of handlers after it, are appended once it
        // returns. A handler's own actions queued before CallNext therefore come first.
        myPendingActions.AddRange(context.PendingActions);
      }

      public EnsureWritableResult EnsureWritable()
      {
        return myLazyModificationCookie.Value;
      }

      public void QueueCommand(Action action)
      {
        myPendingActions.Add(action);
      }

      public char Char
      {
        get
        {
          return myChar;
        }
      }

      public ITextControl TextControl
      {
        get
        {
          return myTextControl;
        }
      }

      public IEnumerable<Action> PendingActions
      {
        get
        {
          return myPendingActions;
        }
      }
    }
  }
}
