/*
 * Makes an action group that can also be executed, running its handler chain under a read lock. It
 * passes false for the base group's shared flag. It also adds the disabled default handler, so the
 * action is unavailable until another handler is added.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// An executable action that holds a group of actions, shown as a split button.
  /// </summary>
  public class ActionWithGroup : ActionGroup, IActionWithGroup
  {
    private readonly IShellLocks myShellLocks;

    public ActionWithGroup(Lifetime lifetime, ActionManager actionManager, string id, ActionPresentation defaultPresentation, IShellLocks shellLocks)
      : base(lifetime, actionManager, id, defaultPresentation, false, shellLocks)
    {
      ShowConflict = true;
      myShellLocks = shellLocks;

      // As for other executable actions: with no handler added, the action is disabled.
      AddHandler(lifetime, DefaultActionHandler.InstanceDisabled);
    }

    public bool ShowConflict { get; set; }

    public void Execute(IDataContext context)
    {
      if (context == null)
        throw new ArgumentNullException("context");

      // The cookie stays open for the whole call, including the reset of the data context in
      // finally.
      using (new HandlersList.Cookie(Handlers))
      {
        myDataContext = context;

        // The chain starts at the last-added handler, and next passes the call further down from
        // that index.
        var handlerNum = Handlers.Count - 1;
        var next = new NextActionHandler(this, handlerNum);
        try
        {
          using (myShellLocks.UsingReadLock())
          {
            GetNextHandler(ref handlerNum).Execute(context, next.CallExecute);
          }
        }
        catch (Exception exception)
        {
          // A failure in any handler is logged with the action id and not rethrown, so Execute
          // throws only for a null context.
          Logger.LogException(string.Format("An exception has occurred during action '{0}' execution.", Id), exception);
        }
        finally
        {
          myDataContext = null;
        }
      }
    }
  }
}
