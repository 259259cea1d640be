/*
 * Keeps the shared focus and visibility state of running text controls as guarded data-flow
 * properties and collections. For each running control, its window's IsFocused and
 * IsVisibleOnScreen flags add it to a private focus list or to VisibleTextControls for as long as
 * the flag stays true. FocusedTextControl follows the last entry of the focus list. Each focus
 * change to a running control also sets LastFocusedTextControl and CurrentFrameTextControl, and
 * both are cleared again when their control leaves the running collection. Change logging is added
 * only when TextControlManager.OptionTrace is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl.Coords;
using JetBrains.Threading;

namespace JetBrains.TextControl.Impl
{
  [ShellComponent]
  public class TextControlProperties
  {
    /// <summary>
    /// Changes only when focus moves to a running control or when its control stops running, so it
    /// keeps the last running focused control after focus is lost.
    /// </summary>
    [Guard(Rgc.Guarded)][NotNull] public readonly IProperty<ITextControl> CurrentFrameTextControl;
    [Guard(Rgc.Guarded)][NotNull] public readonly IProperty<ITextControl> FocusedTextControl;
    [Guard(Rgc.Guarded)][NotNull] public readonly IProperty<ITextControl> LastFocusedTextControl;
    [Guard(Rgc.Guarded)][NotNull] public readonly ICollectionEvents<ITextControl> VisibleTextControls;
    /// <summary>
    /// Ordered list of controls whose window is currently focused; its last entry becomes
    /// FocusedTextControl.
    /// </summary>
    private readonly ICollectionEvents<ITextControl> myListFocusedTextControls;

    public TextControlProperties(Lifetime lifetime, RunningTextControls runningTextControls, IThreading threading)
    {
      // Backed by a set, unlike the focus list, because no order is read from the visible
      // controls.
      VisibleTextControls = new CollectionEvents<ITextControl>(lifetime, "VisibleTextControls", new JetHashSet<ITextControl>(), true).EnsureGuarded(threading.ReentrancyGuard);
      // Backed by a list so insertion order is kept, which the LastOrDefault in
      // InitFocusAndVisible depends on.
      myListFocusedTextControls = new CollectionEvents<ITextControl>(lifetime, "ListFocusedTextControls", new List<ITextControl>(), true).EnsureGuarded(threading.ReentrancyGuard);
      CurrentFrameTextControl = new Property<ITextControl>(lifetime, "CurrentFrameTextControl").EnsureGuarded(threading.ReentrancyGuard);
      FocusedTextControl = new Property<ITextControl>(lifetime, "FocusedTextControl").EnsureGuarded(threading.ReentrancyGuard);
      LastFocusedTextControl = new Property<ITextControl>(lifetime, "LastFocusedTextControl").EnsureGuarded(threading.ReentrancyGuard);
      // All properties are created before this call, because the handlers it subscribes read and
      // set them.
      InitFocusAndVisible(lifetime, runningTextControls);
      InitLogging(lifetime);
    }

    private void InitFocusAndVisible(Lifetime lifetime, RunningTextControls runningTextControls)
    {
      runningTextControls.TextControls.ForEachItem(lifetime, delegate(Lifetime lifetimeTextControlEach, ITextControl textcontrolEach)
        {
          // WhenTrue gives a lifetime for each period the flag is true, so the control stays in
          // the focus list only until IsFocused turns false or the control stops running.
          textcontrolEach.Window.IsFocused.WhenTrue(lifetimeTextControlEach, lifeFocused => myListFocusedTextControls.Add(lifeFocused, textcontrolEach));
          textcontrolEach.Window.IsVisibleOnScreen.WhenTrue(lifetimeTextControlEach, lifeVisible => VisibleTextControls.Add(lifeVisible, textcontrolEach));
        });

      // Recomputed on every add or remove: a focus list [A, B] gives B, after B is removed [A]
      // gives A, and an empty list gives null.
      myListFocusedTextControls.AddRemove.Advise(lifetime, () => FocusedTextControl.SetValue(myListFocusedTextControls.LastOrDefault()));
      FocusedTextControl.Change.Advise(lifetime, delegate(PropertyChangedEventArgs<ITextControl> args)
      {
        var control = args.GetNewOrNull();
        // Null and controls outside the running set leave both properties unchanged, so they keep
        // the last running control that had focus.
        if (runningTextControls.TextControls.Contains(control))
        {
          LastFocusedTextControl.SetValue(control);
          CurrentFrameTextControl.SetValue(control);
        }
      });

      // After any removal, clears whichever of the two properties no longer refers to a running
      // control.
      runningTextControls.TextControls.AddRemove.Advise_Remove(lifetime, delegate(AddRemoveEventArgs<ITextControl> args)
        {
          if (!args.Collection.Contains(LastFocusedTextControl.Value))
            LastFocusedTextControl.SetValue(null);
          if (!args.Collection.Contains(CurrentFrameTextControl.Value))
            CurrentFrameTextControl.SetValue(null);
        });
    }


    private void InitLogging(Lifetime lifetime)
    {
      // Without OptionTrace no logging subscriptions are made at all.
      if (!TextControlManager.OptionTrace) return;
      VisibleTextControls.LogChanges(lifetime, this);
      myListFocusedTextControls.LogChanges(lifetime, this);
      FocusedTextControl.LogChanges(lifetime, this);
      LastFocusedTextControl.LogChanges(lifetime, this);
      CurrentFrameTextControl.LogChanges(lifetime, this);
    }
  }
}
