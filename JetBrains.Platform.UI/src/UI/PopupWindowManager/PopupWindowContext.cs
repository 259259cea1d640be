using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.PopupWindowManager.Util;

namespace JetBrains.UI.PopupWindowManager
{
  /// <summary>
  /// Base of the popup window contexts: keeps the event handlers and raises the events. EscapePressed
  /// is raised by the Escape action while it has handlers, through a handler that answers only when
  /// the data context's popup window context is this one; with no action manager it is never raised.
  /// </summary>
  public abstract class PopupWindowContext : IPopupWindowContext
  {
    [NotNull]
    protected readonly Lifetime myLifetime;
    [CanBeNull]
    private readonly IActionManager myActionManager;
    private EventHandler myEscapePressed;
    [CanBeNull]
    private PopupWindowContextSpecificEscapeActionHandler myEscapeActionHandler;

    protected PopupWindowContext([NotNull] Lifetime lifetime, [CanBeNull] IActionManager actionManager)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      myLifetime = lifetime;
      myActionManager = actionManager;
      lifetime.AddAction(StopEscapeHandler);
    }

    public abstract IPopupLayouter CreateLayouter(Lifetime lifetime);

    public event EventHandler AnyOtherAction;
    public event EventHandler Deactivated;
    public event EventHandler Scroll;
    public event EventHandler SelectionChanged;

    public event EventHandler EscapePressed
    {
      add
      {
        myEscapePressed += value;
        if (myEscapeActionHandler == null && myActionManager != null && !myLifetime.IsTerminated)
          myEscapeActionHandler = new PopupWindowContextSpecificEscapeActionHandler(this, OnEscapePressed, myActionManager);
      }
      remove
      {
        myEscapePressed -= value;
        if (myEscapePressed == null)
          StopEscapeHandler();
      }
    }

    private void OnEscapePressed(object sender, EventArgs args)
    {
      var handler = myEscapePressed;
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    private void StopEscapeHandler()
    {
      if (myEscapeActionHandler == null)
        return;
      myEscapeActionHandler.Dispose();
      myEscapeActionHandler = null;
    }

    public void FireAnyOtherAction()
    {
      Fire(AnyOtherAction);
    }

    public void FireDeactivated()
    {
      Fire(Deactivated);
    }

    public void FireScroll()
    {
      Fire(Scroll);
    }

    public void FireSelectionChanged()
    {
      Fire(SelectionChanged);
    }

    private void Fire([CanBeNull] EventHandler handler)
    {
      if (handler != null)
        handler(this, EventArgs.Empty);
    }
  }
}
