/*
 * Links two properties so that a change of one is converted and written into the other, in the
 * directions set by the DataFlowDirection flags. The source and target are each held in a property
 * of their own, so either end can be swapped or set to null while the binding lives. InitDataFlow
 * moves the change subscription onto each new end. Copies run when an end's value changes and when
 * Direction changes. They read and write through the two converters and the optional cookies. A
 * nested lifetime owns all of this, and ending it freezes both ends and clears the binding.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow {
  [DebuggerStepThrough]
  public class PropertyBinding<TSource, TTarget> : IPropertyBinding<TSource, TTarget> {
    [NotNull]
    protected readonly Property<DataFlowDirection> myDirection = new Property<DataFlowDirection>(
        new PropertyId<DataFlowDirection>("PropertyBinding.FlowDirection"), DataFlowDirection.None);

    [NotNull]
    protected Func<TSource, TTarget> myConverterSourceToTarget = OnConvertSourceToTargetDefault;

    [NotNull]
    protected Func<TTarget, TSource> myConverterTargetToSource = OnConvertTargetToSourceDefault;

    [CanBeNull]
    protected object mySourceCookie;

    [NotNull]
    protected readonly Property<IProperty<TSource>> mySource = new Property<IProperty<TSource>>(new PropertyId<IProperty<TSource>>("PropertyBinding.Source"), null);

    [CanBeNull]
    protected object myTargetCookie;

    [NotNull]
    protected readonly Property<IProperty<TTarget>> myTarget = new Property<IProperty<TTarget>>(new PropertyId<IProperty<TTarget>>("PropertyBinding.Target"), null);

    /// <summary>
    /// Set while a copy writes. That write raises Change on the other end, and this flag makes the
    /// reverse copy return at once, so values do not bounce back and forth.
    /// </summary>
    private bool myFreeze;
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myLifetime;

    /// <summary>
    /// The Obsolete overloads bind to EternalLifetime, so only Dispose ends them.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    public PropertyBinding([CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target,
        [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget)
        : this(EternalLifetime.Instance, source, target, DataFlowDirection.FromSource, delegateSourceToTarget, null) {
    }

    /// <summary>
    /// One converter means the binding runs FromSource.
    /// </summary>
    public PropertyBinding([NotNull] Lifetime lifetime, [CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target,
                           [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget)
      : this(lifetime, source, target, DataFlowDirection.FromSource, delegateSourceToTarget, null) {
    }

    [Obsolete("Use overload with lifetime.")]
    public PropertyBinding([CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target,
        [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget, [CanBeNull] Func<TTarget, TSource> delegateTargetToSource)
        : this(EternalLifetime.Instance, source, target, DataFlowDirection.BothWays, delegateSourceToTarget, delegateTargetToSource) {
    }

    /// <summary>
    /// Two converters mean the binding runs BothWays.
    /// </summary>
    public PropertyBinding([NotNull] Lifetime lifetime, [CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target,
        [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget, [CanBeNull] Func<TTarget, TSource> delegateTargetToSource)
        : this(lifetime, source, target, DataFlowDirection.BothWays, delegateSourceToTarget, delegateTargetToSource) {
    }

    /// <summary>
    /// Binds both ways with the default conversions.
    /// </summary>
    [Obsolete("Use overload with lifetime.")]
    public PropertyBinding([CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target)
        : this(EternalLifetime.Instance, source, target, DataFlowDirection.BothWays, null, null) {
    }

    [Obsolete("Use overload with lifetime.")]
    public PropertyBinding([CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target, DataFlowDirection direction)
        : this(EternalLifetime.Instance, source, target, direction, null, null) {
    }

    public PropertyBinding([NotNull] Lifetime lifetime, [CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target, DataFlowDirection direction)
      : this(lifetime, source, target, direction, null, null) {
    }

    [Obsolete("Use overload with lifetime.")]
    public PropertyBinding([CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target, DataFlowDirection direction,
        [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget, [CanBeNull] Func<TTarget, TSource> delegateTargetToSource)
        : this(EternalLifetime.Instance, source, target, direction, delegateSourceToTarget, delegateTargetToSource, null, null) {
    }

    public PropertyBinding(Lifetime lifetime, [CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target, 
        DataFlowDirection direction, [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget, 
        [CanBeNull] Func<TTarget, TSource> delegateTargetToSource)
        : this(lifetime, source, target, direction, delegateSourceToTarget, delegateTargetToSource, null, null) {
    }

    [Obsolete("Use overload with lifetime.")]
    public PropertyBinding([CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target, DataFlowDirection direction,
                           [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget, [CanBeNull] Func<TTarget, TSource> delegateTargetToSource,
                           [CanBeNull] object oSourceCookie, [CanBeNull] object oTargetCookie)
        : this(EternalLifetime.Instance, source, target, direction, delegateSourceToTarget, delegateTargetToSource, oSourceCookie, oTargetCookie) {
    }

    public PropertyBinding([NotNull] Lifetime lifetime, [CanBeNull] IProperty<TSource> source, [CanBeNull] IProperty<TTarget> target,
        DataFlowDirection direction, [CanBeNull] Func<TSource, TTarget> delegateSourceToTarget, [CanBeNull] Func<TTarget, TSource> delegateTargetToSource,
        [CanBeNull] object oSourceCookie, [CanBeNull] object oTargetCookie) {
      if (lifetime == null) {
        throw new ArgumentNullException("lifetime");
      }

      // A nested lifetime is defined so that Dispose can end this binding without ending the
      // caller's lifetime.
      myLifetime = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(lifetime);

      if (delegateSourceToTarget != null) {
        myConverterSourceToTarget = delegateSourceToTarget;
      }

      if (delegateTargetToSource != null) {
        myConverterTargetToSource = delegateTargetToSource;
      }

      mySourceCookie = oSourceCookie;
      myTargetCookie = oTargetCookie;

      // The ends, converters, cookies and direction are all set before InitDataFlow subscribes, so
      // its handlers work on the final configuration.
      mySource.Value = source;
      myTarget.Value = target;

      myDirection.Value = direction;

      // When the lifetime ends, both end holders are frozen and Clear resets the direction, the
      // ends and the converters.
      myLifetime.AddAction(() => mySource.Freeze(EternalLifetime.Instance, "The object has been disposed of, and the source cannot be changed anymore."));
      myLifetime.AddAction(() => myTarget.Freeze(EternalLifetime.Instance, "The object has been disposed of, and the source cannot be changed anymore."));
      myLifetime.AddAction(() => Clear());

      InitDataFlow();
    }

    [CanBeNull]
    public object SourceCookie { get { return mySourceCookie; } set { mySourceCookie = value; } }

    public object Tag { get; set; }

    [CanBeNull]
    public object TargetCookie { get { return myTargetCookie; } set { myTargetCookie = value; } }

    private static TTarget OnConvertSourceToTargetDefault(TSource value) {
      // Same types, or object on either side, means a plain cast through object. Otherwise the
      // TSource TypeConverter is asked; for example, int 5 converted to string gives "5".
      if (typeof(TSource) == typeof(TTarget) || typeof(TSource) == TypeOf.Object || typeof(TTarget) == TypeOf.Object) {
        return (TTarget)(object)value;
      }

      return (TTarget)TypeDescriptor.GetConverter(typeof(TSource)).ConvertTo(value, typeof(TTarget));
    }

    private static TSource OnConvertTargetToSourceDefault(TTarget value) {
      // This direction asks the TTarget type's converter to convert to TSource.
      if (typeof(TSource) == typeof(TTarget) || typeof(TSource) == TypeOf.Object || typeof(TTarget) == TypeOf.Object) {
        return (TSource)(object)value;
      }

      return (TSource)TypeDescriptor.GetConverter(typeof(TTarget)).ConvertTo(value, typeof(TSource));
    }

    private void Clear() {
      Direction = DataFlowDirection.None;
      Source.Value = null;
      Target.Value = null;
      myConverterSourceToTarget = OnConvertSourceToTargetDefault;
      myConverterTargetToSource = OnConvertTargetToSourceDefault;
    }

    private void InitDataFlow() {
      myDirection.EnsureEnum();

      // For each non-null source, subscribes to its Change. The bracket's closing step runs when
      // the source is replaced or the lifetime ends, and it unsubscribes. A null source gets an
      // empty disposable, so nothing is subscribed.
      mySource
        .PushForEachValue(
            value => {
              if (value == null) {
                return Disposable.Empty;
              }

              IDisposable sinkcookie = null;
              return Disposable.CreateBracket(
                  () => {
                    // Direction is None while advising, so any callback during Advise copies
                    // nothing. Restoring a non-None direction afterwards is a change of
                    // myDirection, which lets the direction handler copy for the new end.
                    using (myDirection.PushValue(DataFlowDirection.None)) {
                      sinkcookie = value.Change.Advise(OnSourceValueChanged);
                    }
                  },
                  () => {
                    using (myDirection.PushValue(DataFlowDirection.None)) {
                      sinkcookie.Dispose();
                    }
                  });
            });

      // Same handling as for the source, applied to the target.
      myTarget
        .PushForEachValue(
            value => {
              if (value == null) {
                return Disposable.Empty;
              }

              IDisposable sinkcookie = null;
              return Disposable.CreateBracket(
                  () => {
                    using (myDirection.PushValue(DataFlowDirection.None)) {
                      sinkcookie = value.Change.Advise(OnTargetValueChanged);
                    }
                  },
                  () => {
                    using (myDirection.PushValue(DataFlowDirection.None)) {
                      sinkcookie.Dispose();
                    }
                  });
            });

      myDirection.Change.Advise_HasNew(
        args => {
          // Each flag is tested on its own. With both set, the source is copied first. The target,
          // now holding the converted value, is then copied back.
          if ((args.New & DataFlowDirection.FromSource) != 0) {
            CopySourceToTarget();
          }
          if ((args.New & DataFlowDirection.FromTarget) != 0) {
            CopyTargetToSource();
          }
        });
    }

    /// <summary>
    /// Runs on every source change, but copies only when the FromSource bit is set.
    /// </summary>
    private void OnSourceValueChanged() {
      if ((Direction & DataFlowDirection.FromSource) != 0) {
        CopySourceToTarget();
      }
    }

    private void OnTargetValueChanged() {
      if ((Direction & DataFlowDirection.FromTarget) != 0) {
        CopyTargetToSource();
      }
    }

    public virtual void CopySourceToTarget() {
      // Exceptions from a converter or from SetValue are logged here, not thrown to whoever
      // changed the property.
      try {
        if (myFreeze) {
          return;
        }

        if (Source.Value == null || Target.Value == null) {
          return;
        }

        // The bracket lowers myFreeze again even if the write throws.
        using (Disposable.CreateBracket(() => myFreeze = true, () => myFreeze = false)) {
          Target.Value.SetValue(myConverterSourceToTarget(Source.Value.GetValue(mySourceCookie)), myTargetCookie);
        }
      } catch (Exception e) {
        Util.Logger.LogException(e);
      }
    }

    /// <summary>
    /// Mirrors CopySourceToTarget, reading the target with its cookie and writing the source.
    /// </summary>
    public virtual void CopyTargetToSource() {
      try {
        if (myFreeze) {
          return;
        }

        if (Source.Value == null || Target.Value == null) {
          return;
        }

        using (Disposable.CreateBracket(() => myFreeze = true, () => myFreeze = false)) {
          Source.Value.SetValue(myConverterTargetToSource(Target.Value.GetValue(myTargetCookie)), mySourceCookie);
        }
      } catch (Exception e) {
        Util.Logger.LogException(e);
      }
    }

    /// <summary>
    /// Ends only the nested lifetime, which runs the freeze and Clear actions.
    /// </summary>
    public void Dispose() {
      myLifetime.Terminate();
    }

    public DataFlowDirection Direction {
      get { return myDirection.Value; }
      set { myDirection.Value = value; }
    }

    public IProperty<IProperty<TSource>> Source {
      get { return mySource; }
    }

    public IProperty<IProperty<TTarget>> Target {
      get { return myTarget; }
    }

    /// <summary>
    /// Untyped views of the end holders for the non-generic interface.
    /// </summary>
    IUntypedProperty IPropertyBinding.Source {
      get { return Source.AsUntyped; }
    }

    IUntypedProperty IPropertyBinding.Target {
      get { return Target.AsUntyped; }
    }

    IPropertyBinding IPropertyBinding<TSource, TTarget>.AsUntyped {
      get { return this; }
    }
  }
}
