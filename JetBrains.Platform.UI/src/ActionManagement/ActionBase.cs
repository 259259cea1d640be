/*
 * Defines actions whose presentation is recomputed on demand. UpdatableAction keeps a handler list
 * for its id and, on each Update, resets the presentation from the defaults and hands it to the
 * highest-index handler still present. That handler gets a NextActionHandler so it can defer to
 * lower ones. The data context is stored only during one Update call.
 */
#region Using directives

using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

#endregion

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// An action.
  /// </summary>
  public abstract class ActionBase : IActionBase
  {
    #region Constructors

    protected ActionBase()
    {
    }

    #endregion
  }

  /// <summary>
  /// An action that supports updating its presentation.
  /// </summary>
  public abstract class UpdatableAction : ActionBase, IUpdatableAction
  {
    #region Fields

    private readonly string myId;
    private readonly ActionPresentation myDefaultPresentation;
    private readonly JetBrains.Application.IShellLocks myShellLocks;
    private readonly HandlersList myHandlers;
    protected JetBrains.Application.DataContext.IDataContext myDataContext;
    private string /*!*/ myOverridenAction = string.Empty;

    private ActionPresentation myPresentation = new ActionPresentation();

    #endregion

    #region Constructors

    protected UpdatableAction([NotNull] string id, [NotNull] ActionPresentation defaultPresentation, JetBrains.Application.IShellLocks shellLocks)
    {
      if (id == null) throw new ArgumentNullException("id");
      if (defaultPresentation == null) throw new ArgumentNullException("defaultPresentation");

      myId = id;
      myDefaultPresentation = defaultPresentation;
      myShellLocks = shellLocks;
      // Work on a clone so handler edits never change myDefaultPresentation, which Update clones
      // again on every call.
      myPresentation = defaultPresentation.Clone();
      myHandlers = new HandlersList(id);
    }

    #endregion

    #region Instance Property

    public string OverridenAction
    {
      get { return myOverridenAction; }
      set { myOverridenAction = value; }
    }

    #endregion

    #region Methods

    public void AddHandler(Lifetime lifetime, IActionHandler handler)
    {
      // The handler joins the list now and is removed again when the lifetime terminates, so
      // callers need not call RemoveHandler.
      lifetime.AddBracket(() => myHandlers.AddHandler(handler), () => myHandlers.RemoveHandler(handler));
    }

    public void RemoveHandler(IActionHandler handler)
    {
      myHandlers.RemoveHandler(handler);
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Walks i downward and returns the first handler not marked removed, leaving i at that
    /// handler's index; returns null once i drops below zero. Example: three handlers with index 2
    /// removed, i = 2 yields the handler at 1 and i becomes 1.
    /// </summary>
    internal IActionHandler GetNextHandler(ref int i)
    {
      while (i >= 0)
      {
        var handler = myHandlers.GetHandler(i);
        if (!myHandlers.IsRemoved(handler))
          return handler;

        --i;
      }
      return null;
    }

    #endregion

    #region Protected properties

    protected HandlersList Handlers
    {
      get { return myHandlers; }
    }

    #endregion

    #region Implementation of IActionBase

    public string Id
    {
      get
      {
        return myId;
      }
    }

    #endregion

    #region Implementation of IUpdatableAction

    public bool Update(JetBrains.Application.DataContext.IDataContext context)
    {
      using (new HandlersList.Cookie(myHandlers))
      {
        myDataContext = context;
        // Each update starts from a fresh copy of the defaults, so text or visibility set by an
        // earlier run does not carry over.
        myPresentation = myDefaultPresentation.Clone();

        var handlerNum = myHandlers.Count - 1;
        var next = new NextActionHandler(this, handlerNum);
        var succeeded = false;
        try
        {
          var handler = GetNextHandler(ref handlerNum);
          // DefaultActionHandler runs without the shell read lock; every other handler runs while
          // it is held.
          if (handler is DefaultActionHandler)
          {
            succeeded = handler.Update(context, Presentation, next.CallUpdate);
          }
          else
          {
            using (myShellLocks.UsingReadLock())
            {
              succeeded = handler.Update(context, Presentation, next.CallUpdate);
            }
          }
        }
        catch (Exception exception)
        {
          // A throwing handler is logged and Update returns false.
          Logger.LogException(string.Format("An exception has occurred during action '{0}' update", Id), exception);
        }
        finally
        {
          // Cleared on every exit path, so DataContext is only set while a handler chain runs.
          myDataContext = null;
        }
        return succeeded;
      }
    }

    public ActionPresentation Presentation
    {
      get
      {
        return myPresentation;
      }
    }

    public JetBrains.Application.DataContext.IDataContext DataContext
    {
      get { return myDataContext; }
    }

    #endregion

    #region Overriden

    public override string ToString()
    {
      return GetType().Name + "(id = " + myId + ")";
    }

    #endregion
  }
}
