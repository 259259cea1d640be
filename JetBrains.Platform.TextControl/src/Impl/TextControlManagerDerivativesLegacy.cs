/*
 * Turns the data-flow state of TextControlProperties and RunningTextControls into plain .NET
 * events. The constructor checks its arguments, keeps the properties object, and calls
 * InitDataFlow once. That method subscribes a set of handlers for the given lifetime, and each
 * handler raises the matching event with this object as sender. Caret and viewport handlers are
 * subscribed per focused control, using the lifetime that ForEachValue_NotNull passes for each
 * non-null focused value. Every event starts with an empty delegate, so the raise sites need no
 * null check.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl.Coords;
using JetBrains.Threading;

namespace JetBrains.TextControl.Impl
{
  [ShellComponent]
  public class TextControlManagerDerivativesLegacy
  {
    /// <summary>
    /// The same properties object that InitDataFlow subscribes to; FocusedTextControl reads its
    /// current value from here.
    /// </summary>
    [NotNull]
    public readonly TextControlProperties myTextControlProperties;

    /// <summary>
    /// Throws ArgumentNullException for a null lifetime or properties object, then wires all event
    /// forwarding through InitDataFlow against lifetime.
    /// </summary>
    public TextControlManagerDerivativesLegacy([NotNull] Lifetime lifetime, [NotNull] TextControlProperties textControlProperties, RunningTextControls runningTextControls)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (textControlProperties == null) throw new ArgumentNullException("textControlProperties");

      myTextControlProperties = textControlProperties;
      InitDataFlow(lifetime, textControlProperties, runningTextControls);
    }

    [CanBeNull]
    public ITextControl FocusedTextControl
    {
      // Returns the property's current value, not the property, and is null while the focus list
      // in TextControlProperties is empty.
      get { return myTextControlProperties.FocusedTextControl.Value; }
    }


    /// <summary>
    /// Raised on caret position changes of the focused control only; the empty initial delegate
    /// keeps the invocation list non-null even after every subscriber has been removed.
    /// </summary>
    public event EventHandler
      CaretMoved = delegate
                   {
                   };

    public event EventHandler
      FocusedTextControlChanged = delegate
                                  {
                                  };

    public event EventHandler
      LastFocusedTextControlChanged = delegate
                                      {
                                      };

    /// <summary>
    /// Raised with the control just added to RunningTextControls.TextControls.
    /// </summary>
    public event EventHandler<EventArgs<ITextControl>>
      TextControlCreated = delegate
                           {
                           };

    /// <summary>
    /// Raised with the control just removed from RunningTextControls.TextControls.
    /// </summary>
    public event EventHandler<EventArgs<ITextControl>>
      TextControlDestroyed = delegate
                             {
                             };

    /// <summary>
    /// Raised with the newly focused control; when focus moves from A to B, TextControlLostFocus
    /// for A is raised before this event for B.
    /// </summary>
    public event EventHandler<EventArgs<ITextControl>>
      TextControlGotFocus = delegate
                            {
                            };

    public event EventHandler<EventArgs<ITextControl>>
      TextControlLostFocus = delegate
                             {
                             };

    public event EventHandler
      VisibleAreaChanged = delegate
                           {
                           };

    public event EventHandler
      VisibleTextControlsChanged = delegate
                                   {
                                   };

    /// <summary>
    /// Each subscription here is made against lifetime, so all forwarding stops when that lifetime
    /// ends.
    /// </summary>
    private void InitDataFlow(Lifetime lifetime, TextControlProperties textControlProperties, RunningTextControls runningTextControls)
    {
      runningTextControls.TextControls.AddRemove.Advise_Add(lifetime, delegate(AddRemoveEventArgs<ITextControl> args)
                                                                        {
                                                                          TextControlCreated(this, new EventArgs<ITextControl>(args.Value));
                                                                        });
      runningTextControls.TextControls.AddRemove.Advise_Remove(lifetime, delegate(AddRemoveEventArgs<ITextControl> args)
                                                                           {
                                                                             TextControlDestroyed(this, new EventArgs<ITextControl>(args.Value));
                                                                           });

      // Runs once for each non-null focused control, and lifetimeControl bounds the caret
      // subscription made for that control.
      textControlProperties.FocusedTextControl.ForEachValue_NotNull(lifetime, delegate(Lifetime lifetimeControl, ITextControl control)
                                                                     {
                                                                       control.Caret.Position.Change.Advise(lifetimeControl, delegate
                                                                                                                  {
                                                                                                                    // Checks the property at the moment the caret moves
                                                                                                                    // rather than the captured control, so a caret
                                                                                                                    // change that arrives while no control is focused
                                                                                                                    // raises nothing.
                                                                                                                    if (textControlProperties.FocusedTextControl.Value != null)
                                                                                                                      CaretMoved(this, EventArgs.Empty);
                                                                                                                  });
                                                                     });

      // Same per-control pattern as the caret subscription, but for viewport changes; scrolling in
      // a control that is not focused raises nothing.
      textControlProperties.FocusedTextControl.ForEachValue_NotNull(lifetime, delegate(Lifetime lifetimeControl, ITextControl control)
                                                                     {
                                                                       control.Scrolling.ViewportRange.Change.Advise(lifetimeControl, delegate
                                                                                                                                    {
                                                                                                                                      VisibleAreaChanged(this, EventArgs.Empty);
                                                                                                                                    });
                                                                     });

      // Raised on every change of the property, including changes to or from null.
      textControlProperties.FocusedTextControl.Change.Advise(lifetime, (PropertyChangedEventArgs<ITextControl> args) =>
                                                                       {
                                                                         FocusedTextControlChanged(this, EventArgs.Empty);
                                                                       });

      // Splits one focus change into lost and got events: a change from A to null raises only
      // TextControlLostFocus(A), and a change from null to B raises only TextControlGotFocus(B).
      textControlProperties.FocusedTextControl.Change.Advise(lifetime, delegate(PropertyChangedEventArgs<ITextControl> args)
                                                                       {
                                                                         if (args.GetOldOrNull() != null)
                                                                           TextControlLostFocus(this, new EventArgs<ITextControl>(args.Old));
                                                                         if (args.GetNewOrNull() != null)
                                                                           TextControlGotFocus(this, new EventArgs<ITextControl>(args.New));
                                                                       });

      // Any add or remove in the visible set raises this argument-less event; handlers read
      // VisibleTextControls themselves to learn what changed.
      textControlProperties.VisibleTextControls.AddRemove.Advise(lifetime, (AddRemoveEventArgs<ITextControl> args) =>
                                                                             {
                                                                               VisibleTextControlsChanged(this, EventArgs.Empty);
                                                                             });

      // Raised whenever LastFocusedTextControl changes, which TextControlProperties does on focus
      // moving to a running control and when that control leaves the running set.
      textControlProperties.LastFocusedTextControl.Change.Advise(lifetime, (PropertyChangedEventArgs<ITextControl> args) =>
                                                                             {
                                                                               LastFocusedTextControlChanged(this, EventArgs.Empty);
                                                                             });
    }

  }
}
