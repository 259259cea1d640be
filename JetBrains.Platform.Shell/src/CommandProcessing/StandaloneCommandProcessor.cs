/*
 * Tracks nested command scopes for a standalone host. Each BeginCommand hooks a lifetime: opening
 * it fires a start signal and raises a nesting counter, and ending it lowers the counter again.
 * Only the outermost scope sets the current command. When that scope ends, it also runs the
 * actions queued by ExecuteBeforeCurrentCommandFinished, fires the before-finished signal and
 * clears the undo and redo flags. IsExecutingCommand is derived from the counter, so it is true
 * while any scope is open.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.CommandProcessing
{
  [ShellComponent]
  public class StandaloneCommandProcessor : ICommandProcessor
  {
    /// <summary>
    /// When true, property changes, signal firings and scope entry and exit are written to the log,
    /// with indentation.
    /// </summary>
    protected static readonly bool OptionTrace = false;

    protected readonly IProperty<Command> myCurrentCommand;
    protected readonly IProperty<int> myCurrentCommandNestingLevel;
    /// <summary>
    /// Created on the first queued action and reset to null when flushed; null means nothing is
    /// pending.
    /// </summary>
    private List<Action> myPendingActionsToExecute;

    private readonly SimpleSignal myAfterCommandFinished;
    private readonly SimpleSignal myBeforeCommandFinished;
    private readonly SimpleSignal myBeforeCommandStarted;

    /// <summary>
    /// Both flags are cleared when the outermost command scope ends.
    /// </summary>
    protected bool myIsUndoInProgress;
    protected bool myIsRedoInProgress;
    
    public readonly IProperty<string> myCurrentBatchChangeName;
    protected readonly IProperty<bool> myIsExecutingCommand;

    IProperty<string> ICommandProcessor.CurrentBatchChangeName
    {
      get { return myCurrentBatchChangeName; }
    }

    public StandaloneCommandProcessor(Lifetime lifetime)
    {
      myCurrentCommand = new Property<Command>(lifetime, "CurrentCommand", Command.Empty);
      myCurrentCommandNestingLevel = new Property<int>(lifetime, "CurrentCommandNestingLevel");
      // True for any nesting level other than zero.
      myIsExecutingCommand = myCurrentCommandNestingLevel.Select(lifetime, "IsNonZero", n => n != 0);
      myAfterCommandFinished = new SimpleSignal(lifetime, "AfterCommandFinished");
      myBeforeCommandFinished = new SimpleSignal(lifetime, "BeforeCommandFinished");
      myBeforeCommandStarted = new SimpleSignal(lifetime, "BeforeCommandStarted");
      myCurrentBatchChangeName = new Property<string>(lifetime, "CurrentBatchChangeName").EnsureThisThread();

      if (OptionTrace)
      {
        myCurrentCommand.LogChanges(lifetime, this);
        myCurrentCommandNestingLevel.LogChanges(lifetime, this);
        myAfterCommandFinished.LogFirings(lifetime, this);
        myBeforeCommandFinished.LogFirings(lifetime, this);
        myBeforeCommandStarted.LogFirings(lifetime, this);
        myCurrentBatchChangeName.LogChanges(lifetime, this);
      }
    }

    void ICommandProcessor.BeginBatchTextChange(Lifetime lifetime, string commandName)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (commandName == null) throw new ArgumentNullException("commandName");

      // The batch name is bound to the same lifetime as the command begun next.
      myCurrentBatchChangeName.SetValue(lifetime, commandName);
      ((ICommandProcessor) this).BeginCommand(lifetime, commandName);
    }

    void ICommandProcessor.BeginCommand(Lifetime lifetime, string commandName)
    {
      if (String.IsNullOrEmpty(commandName))
        throw new ArgumentOutOfRangeException("commandName", commandName, "Command name shouldn't be null or empty");

      if (OptionTrace)
      {
        lifetime.AddBracket(
          () => Logger.LogMessage(@"[{0}] >> Entering command {1} scope.", GetType().Name, commandName.QuoteIfNeeded()),
          () => Logger.LogMessage(@"[{0}] << Exiting command {1} scope.", GetType().Name, commandName.QuoteIfNeeded()));
      }

      // Fires for every scope, nested or not; ending the lifetime fires the after-finished signal.
      lifetime.AddBracket(
        () => myBeforeCommandStarted.Fire(), () => myAfterCommandFinished.Fire());

      lifetime.AddBracket(
        () => myCurrentCommandNestingLevel.Value++,
        () => myCurrentCommandNestingLevel.Value--);

      // The level checks rely on brackets closing in reverse order of registration. On opening,
      // the counter was just raised, so level 1 means outermost. On closing, this runs before the
      // decrement above, so the outermost scope again sees 1. Example: the outer begin goes 0→1
      // and sets the command, and the inner begin goes 1→2 and leaves it. The inner end sees 2 and
      // drops to 1. The outer end sees 1, flushes and resets, then drops to 0.
      lifetime.AddBracket(
        () =>
          {
            if (myCurrentCommandNestingLevel.Value == 1)
              myCurrentCommand.Value = new Command(commandName);
          },
        () =>
          {
            if (myCurrentCommandNestingLevel.Value == 1)
            {
              ExecutePendingActions();
              myBeforeCommandFinished.Fire();
              myCurrentCommand.Value = Command.Empty;
              myIsRedoInProgress = false;
              myIsUndoInProgress = false;
            }
          });

      // Registered after the level brackets, so on termination it checks the counter before any
      // decrement; a level of zero or less there means the counter lost balance.
      lifetime.AddAction(
        () =>
          {
            if (myCurrentCommandNestingLevel.Value <= 0)
            {
              var exception = new InvalidOperationException("Unbalanced termination of BeginCommand lifetime.");
              throw exception;
            }
          });

      if (OptionTrace)
      {
        lifetime.AddBracket(() => JetBrains.Util.Logger.IndentLevel++, () => JetBrains.Util.Logger.IndentLevel--);
      }
    }

    private void ExecutePendingActions()
    {
      if (myPendingActionsToExecute == null) 
        return;

      // The list is copied and the field cleared before running, so an action that queues another
      // does not change this loop; the new action starts a fresh pending list.
      var actions = myPendingActionsToExecute.ToArray();
      if (OptionTrace)
        JetBrains.Util.Logger.LogMessage(@"[{0}] Executing {1} pending actions.", this.GetType().Name, actions.Length);
      
      myPendingActionsToExecute = null;

      foreach (var action in actions)
      {
        // Each failure is wrapped and logged, and the remaining actions still run.
        try
        {
          action();
        }
        catch(Exception ex)
        {
          var exception = new InvalidOperationException("Could not execute the pending action schedulled upon finishing the undoable command scope.", ex);
          Logger.LogException(exception);
        }
      }
    }

    void ICommandProcessor.ExecuteBeforeCurrentCommandFinished(Action F)
    {
      if (F == null) throw new ArgumentNullException("F");
      
      // Inside any command, nested or not, F waits for the outermost scope to end; outside all
      // commands, it runs at once.
      if (myCurrentCommandNestingLevel.Value > 0)
      {
        if (myPendingActionsToExecute == null)
          myPendingActionsToExecute = new List<Action>();

        myPendingActionsToExecute.Add(F);
      }
      else F();
    }

    IProperty<bool> ICommandProcessor.IsExecutingCommand
    {
      get { return myIsExecutingCommand; }
    }

    Command ICommandProcessor.CurrentCommand
    {
      get { return myCurrentCommand.Value; }
    }

    bool ICommandProcessor.IsUndoInProgress
    {
      get { return myIsUndoInProgress; }
    }

    bool ICommandProcessor.IsRedoInProgress
    {
      get { return myIsRedoInProgress; }
    }
  }
}
