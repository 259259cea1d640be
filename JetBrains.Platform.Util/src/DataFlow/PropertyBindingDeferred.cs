/*
 * Copies a source property's value into a target property only after the source has stopped
 * changing for a grace period. Each source change marks the binding pending and restarts a timer.
 * The timer's tick feeds the commit signal, whose handler stops the timer and, if a change is
 * still pending, writes the current source value to the target. Every member is created against
 * one lifetime, and ending it clears the pending flag, stops the timer and drops the source and
 * target references.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public class PropertyBindingDeferred<TValue>
  {
    /// <summary>
    /// IsPending is locked with this token, and only this class holds it, so outside code can read
    /// the pending flag but not set it.
    /// </summary>
    [NotNull] private readonly ReadonlyToken myReadonlyCookie = new ReadonlyToken("PropertyBindingDeferred`1");

    /// <summary>Grace period after a change. We will not update the target until no changes occurred with this period</summary>
    public readonly Property<TimeSpan> GracePeriod;

    /// <summary>Fires when a request to commit comes in.</summary>
    [NotNull] public readonly ISimpleSignal IncomingCommit;

    /// <summary>Signal that a change is pending</summary>
    [NotNull] public readonly Property<bool> IsPending;

    /// <summary>Bound source property</summary>
    [CanBeNull]
    private IProperty<TValue> mySource;

    /// <summary>Bound target property</summary>
    [CanBeNull]
    private IProperty<TValue> myTarget;

    /// <summary>Cookie passed to Target.SetValue or null</summary>
    [CanBeNull]
    private readonly object myTargetCookie;

    /// <summary>
    /// Its enabled flag is switched off and on to restart the countdown, and its interval follows
    /// GracePeriod.
    /// </summary>
    [NotNull] private readonly WeakTimer myTimer;

    public PropertyBindingDeferred(Lifetime lifetime,
      [NotNull] IProperty<TValue> source, [NotNull] IProperty<TValue> target,
      TimeSpan graceperiod, [CanBeNull] object targetcookie = null)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      lifetime.AddRef(this);

      myTimer = new WeakTimer(lifetime);
      IsPending = new Property<bool>(lifetime, "IsPending");
      IncomingCommit = new SimpleSignal(lifetime, "PBD.IncomingCommit");
      // The 0.3-second default is replaced by the constructor argument before InitDataFlow pushes
      // the value into the timer.
      GracePeriod = new Property<TimeSpan>(lifetime, "GracePeriod", TimeSpan.FromSeconds(0.3));

      mySource = source;
      myTarget = target;

      myTargetCookie = targetcookie;

      GracePeriod.Value = graceperiod;

      InitDataFlow(lifetime);
    }

    [NotNull]
    public IProperty<TValue> Source
    {
      // Returns null once the lifetime has terminated, because the termination action clears the
      // field.
      get { return mySource; }
    }

    [NotNull]
    public IProperty<TValue> Target
    {
      get { return myTarget; }
    }

    private void InitDataFlow(Lifetime lifetime)
    {
      IsPending.EnsureReadonly(myReadonlyCookie);

      lifetime.AddAction(
        () =>
          {
            mySource = null;
            myTarget = null;
          });

      GracePeriod.FlowInto(lifetime, myTimer.Interval);

      // Each tick fires IncomingCommit, so firing IncomingCommit directly commits a pending change
      // at once without waiting for the timer.
      myTimer.Tick.FlowInto(lifetime, IncomingCommit);

      Source.Change.Advise(lifetime, propargs =>
        {
          IsPending.SetValue(true, myReadonlyCookie);
          // Turning the timer off and back on restarts the countdown. With a 0.3-second period and
          // changes 0.1 seconds apart, the commit comes 0.3 seconds after the last change.
          myTimer.IsEnabled.Value = false;
          myTimer.IsEnabled.Value = true;
        });

      // when the lifetime terminates, abort pending changes
      lifetime.AddAction(() =>
        {
          IsPending.SetValue(false, myReadonlyCookie);
          myTimer.IsEnabled.Value = false;
        });

      IncomingCommit.Advise(lifetime, async =>
        {
          // The timer is stopped first, so a burst of changes leads to one commit. A commit with
          // nothing pending does nothing.
          myTimer.IsEnabled.Value = false;
          if (!IsPending.Value) return;
          IsPending.SetValue(false, myReadonlyCookie);
          // if everything's terminated by now, abort pending changes
          if (lifetime.IsTerminated) return;
          // The source is read at commit time, so only the latest value reaches the target and
          // intermediate values are skipped.
          Target.SetValue(Source.Value, myTargetCookie);
        });
    }
  }
}
