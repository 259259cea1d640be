/*
 * A property binding that can run its copies through a JetDispatcher. Depending on
 * MarshallingBehavior, each copy either runs at once through the base class, or reads the value
 * now and queues the write with BeginInvoke. This class has its own freeze flag, set only while a
 * queued write runs. The change that write raises on the other side is then ignored instead of
 * starting a copy back.
 */
using System;
using System.Diagnostics;

using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow {
  [DebuggerStepThrough]
  public class MarshallingPropertyBinding<TSource, TTarget> : PropertyBinding<TSource, TTarget>
  {
    private bool myFreeze;
    /// <summary>
    /// QueueIfNeeded queues only when the caller lacks dispatcher access. QueueAlways queues every
    /// copy, even on the dispatcher's own thread.
    /// </summary>
    private MarshallingBehaviors myMarshallingBehavior = MarshallingBehaviors.QueueIfNeeded;

    [NotNull]
    private readonly JetDispatcher myDispatcher;

    public MarshallingPropertyBinding(Lifetime lifetime, [NotNull] JetDispatcher dispatcher, IProperty<TSource> source, IProperty<TTarget> target, DataFlowDirection direction, Func<TSource, TTarget> delegateSourceToTarget, Func<TTarget, TSource> delegateTargetToSource)
      : base(lifetime, source, target, DataFlowDirection.None, delegateSourceToTarget, delegateTargetToSource) {
      if (dispatcher == null) {
        throw new ArgumentNullException("dispatcher");
      }

      myDispatcher = dispatcher;
      Direction = direction;
    }

    /// <summary>
    /// Passes null converters, so the base class's default conversions are kept.
    /// </summary>
    public MarshallingPropertyBinding(Lifetime lifetime, JetDispatcher dispatcher, IProperty<TSource> source, IProperty<TTarget> target, DataFlowDirection direction)
      : this(lifetime, dispatcher, source, target, direction, null, null) {
    }

    /// <summary>
    /// Two converters mean the binding runs BothWays.
    /// </summary>
    public MarshallingPropertyBinding(Lifetime lifetime, JetDispatcher dispatcher, IProperty<TSource> source, IProperty<TTarget> target, Func<TSource, TTarget> delegateSourceToTarget, Func<TTarget, TSource> delegateTargetToSource)
      : this(lifetime, dispatcher, source, target, DataFlowDirection.BothWays, delegateSourceToTarget, delegateTargetToSource) {
    }

    /// <summary>
    /// A single converter means the binding runs FromSource.
    /// </summary>
    public MarshallingPropertyBinding(Lifetime lifetime, JetDispatcher dispatcher, IProperty<TSource> source, IProperty<TTarget> target, Func<TSource, TTarget> delegateSourceToTarget)
      : this(lifetime, dispatcher, source, target, DataFlowDirection.FromSource, delegateSourceToTarget, null) {
    }

    [NotNull]
    public JetDispatcher Dispatcher {
      get {
        return myDispatcher;
      }
    }

    public MarshallingBehaviors MarshallingBehavior {
      get { return myMarshallingBehavior; }
      set {
        // Only named members of the enum are accepted. The copy methods still throw for any value
        // other than the two queueing modes.
        if (!Enum.IsDefined(typeof (MarshallingBehaviors), value)) {
          throw new ArgumentOutOfRangeException("value", value, "This value is not supported.");
        }

        myMarshallingBehavior = value;
      }
    }

    public override void CopySourceToTarget() {
      // The freeze check needs dispatcher access because the flag is set only inside a queued
      // action. On another thread, a copy goes ahead and is queued.
      if ((myFreeze && myDispatcher.CheckAccess()) || Source.Value == null || Target.Value == null) {
        return;
      }

      bool shouldMarshal;
      switch (MarshallingBehavior) {
        case MarshallingBehaviors.QueueAlways:
          shouldMarshal = true;
          break;
        case MarshallingBehaviors.QueueIfNeeded:
          shouldMarshal = !myDispatcher.CheckAccess();
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      if (!shouldMarshal) {
        base.CopySourceToTarget();
        return;
      }

      // The source value is read now, on the calling thread. Conversion and the write happen
      // later, inside the queued action.
      var value = Source.Value.GetValue(mySourceCookie);
      myDispatcher.BeginInvoke(
        "CopySourceToTarget",
          () => {
            // The target may have been cleared between queueing and running. A frozen state means
            // this run was caused by another queued write in progress.
            if (Target.Value == null) {
              return;
            }
            if (myFreeze) {
              return;
            }
            // The bracket lowers myFreeze again even if SetValue throws.
            using (Disposable.CreateBracket(() => myFreeze = true, () => myFreeze = false)) {
              Target.Value.SetValue(myConverterSourceToTarget(value), myTargetCookie);
            }
          });
    }

    public override void CopyTargetToSource() {
      // Mirrors CopySourceToTarget, with the roles of source and target swapped.
      if ((myFreeze && myDispatcher.CheckAccess()) || Source.Value == null || Target.Value == null) {
        return;
      }

      bool shouldMarshal;
      switch (MarshallingBehavior) {
        case MarshallingBehaviors.QueueAlways:
          shouldMarshal = true;
          break;
        case MarshallingBehaviors.QueueIfNeeded:
          shouldMarshal = !myDispatcher.CheckAccess();
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }

      if (!shouldMarshal) {
        base.CopyTargetToSource();
        return;
      }

      var value = Target.Value.GetValue(myTargetCookie);
      myDispatcher.BeginInvoke(
        "CopyTargetToSource",
          () => {
            if (Source.Value == null) {
              return;
            }
            if (myFreeze) {
              return;
            }
            using (Disposable.CreateBracket(() => myFreeze = true, () => myFreeze = false)) {
              Source.Value.SetValue(myConverterTargetToSource(value), mySourceCookie);
            }
          });
    }
  }
}
