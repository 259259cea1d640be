using System;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// An action that can be executed.
  /// </summary>
  abstract class ExecutableAction : UpdatableAction, IExecutableAction
  {
    #region Fields

    /// <summary>
    /// Kept here because the base class field is private.
    /// </summary>
    private readonly JetBrains.Application.IShellLocks myShellLocks;

    #endregion

    #region Constructors

    protected ExecutableAction(Lifetime lifetime, string id, ActionPresentation defaultPresentation, JetBrains.Application.IShellLocks shellLocks)
      : base(id, defaultPresentation, shellLocks)
    {
      // Conflict reporting is on unless a caller turns it off.
      ShowConflict = true;
      myShellLocks = shellLocks;

      // Register after all default action handlers so that if none of handlers have been added, action will be disabled.
      AddHandler(lifetime, DefaultActionHandler.InstanceDisabled);
    }

    #endregion

    #region Instance Properties

    /// <summary>
    /// Flag that turns off default conflict handling.
    /// By default, if more than one handlers are registered for an action, an
    /// error will be posted in the log.
    /// </summary>
    /// <remarks>If this flag is turned off, it is up to the last exectuted handler to
    /// take nextExecute delegate and call it or not.</remarks>
    public bool ShowConflict { get; set; }

    #endregion

    #region Implementation of IExecutableAction

    public void Execute(JetBrains.Application.DataContext.IDataContext context)
    {
      // A null context throws before any handler or lock is touched.
      if (context == null)
        throw new ArgumentNullException("context");

      using (new HandlersList.Cookie(Handlers))
      {
        myDataContext = context;

        var handlerNum = Handlers.Count - 1;
        var next = new NextActionHandler(this, handlerNum);
        try
        {
          // Unlike Update, execution always takes the read lock, even for the default handler.
          using (myShellLocks.UsingReadLock())
          {
            // Only the top handler is called directly. Lower handlers run only if it invokes the
            // passed nextExecute.
            GetNextHandler(ref handlerNum).Execute(context, next.CallExecute);
          }
        }
        catch (Exception exception)
        {
          // Exceptions are logged and swallowed, so the caller never sees them.
          Logger.LogException(string.Format("An exception has occurred during action '{0}' execution.", Id), exception);
        }
        finally
        {
          myDataContext = null;
        }
      }
    }

    #endregion
  }
}
