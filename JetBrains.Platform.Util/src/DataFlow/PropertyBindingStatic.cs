/*
 * Static helpers that wire properties together under a lifetime. They create bidirectional
 * bindings, optionally through converters or to a WPF dependency property wrapped in a change
 * sink. They also create one-way bindings that compute a target from two to four sources, AND, OR,
 * NOT and null-test derived boolean properties, and a cascading binding whose source is picked
 * again whenever an owner property changes. Most helpers either construct a PropertyBinding and
 * ignore the reference, or use FlowInto with a converter. The class also offers three locked
 * constant properties and a shared null property.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public static class PropertyBinding
  {
    #region Predefined Properties

    /// <summary>
    /// Each constant is locked with a token that is created inline and never stored, so no caller
    /// can supply it to change the value. These properties have no lifetime.
    /// </summary>
    [NotNull] public static readonly Property<bool> True = new Property<bool>(new PropertyId<bool>("True"), true).EnsureReadonly(new ReadonlyToken("The “True” Singleton Property is Always True"));
    [NotNull] public static readonly Property<bool> False = new Property<bool>(new PropertyId<bool>("False"), false).EnsureReadonly(new ReadonlyToken("The “False” Singleton Property is Always False"));
    [NotNull] public static readonly Property<int> Zero = new Property<int>(new PropertyId<int>("Zero"), 0).EnsureReadonly(new ReadonlyToken("The “Zero” Singleton Property is Always Zero"));

    #endregion

    /// <summary>Creates a bidirectional binding between two properties.</summary>
    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "JetBrains.DataFlow.PropertyBinding<TSource,TTarget>.#ctor(JetBrains.DataFlow.IProperty`1<TSource>,JetBrains.DataFlow.IProperty`1<TTarget>,System.Func`2<TSource,TTarget>,System.Func`2<TTarget,TSource>)")]
    public static void CreateBidirectional<TSource, TTarget>([NotNull] Lifetime lifetime,
      [NotNull] IProperty<TSource> source, [NotNull] IProperty<TTarget> target,
      [NotNull] Func<TSource, TTarget> FConvertSourceToTarget, [NotNull] Func<TTarget, TSource> FConvertTargetToSource)
    {
      // The new object is not kept, and the suppression attribute covers that. The two functions
      // convert values in each direction.
      new PropertyBinding<TSource, TTarget>(lifetime, source, target, FConvertSourceToTarget, FConvertTargetToSource);
    }

    /// <summary>
    /// <para>Creates a bidirectional binding between two properties.</para>
    /// <para>Note that the binding is immortal per-se. Client code must manage it.</para>
    /// </summary>
    [NotNull, Obsolete("For from-source bindings, use source.FlowInto(target). For others, use overload with lifetime.")]
    public static PropertyBinding<TSource, TTarget> CreateBidirectional<TSource, TTarget>([NotNull] IProperty<TSource> source, [NotNull] IProperty<TTarget> target)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      // The binding is tied to EternalLifetime.Instance, so no lifetime ever ends it. The returned
      // object is the caller's only handle on it.
      return new PropertyBinding<TSource, TTarget>(EternalLifetime.Instance, source, target, DataFlowDirection.BothWays);
    }

    /// <summary>Creates a bidirectional binding between two properties.</summary>
    [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "JetBrains.DataFlow.PropertyBinding<TSource,TTarget>.#ctor(JetBrains.DataFlow.IProperty`1<TSource>,JetBrains.DataFlow.IProperty`1<TTarget>,JetBrains.DataFlow.PropertyBinding`2+DataFlowDirection)")]
    public static void CreateBidirectional<TSource, TTarget>([NotNull] Lifetime lifetime, [NotNull] IProperty<TSource> source, [NotNull] IProperty<TTarget> target)
    {
      new PropertyBinding<TSource, TTarget>(lifetime, source, target, DataFlowDirection.BothWays);
    }

    /// <summary>
    /// Wraps the dependency property in a DependencyPropertyChangeSink under the same lifetime and
    /// binds to the sink's property without conversion.
    /// </summary>
    public static void CreateBidirectional<TValue>([NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> source,
      [NotNull] DependencyObject targetobject, [NotNull] DependencyProperty targetproperty)
    {
      CreateBidirectional(lifetime,
        source,
        new DependencyPropertyChangeSink<TValue>(lifetime, targetobject, targetproperty).Property);
    }

    /// <summary>
    /// Same as the overload above, but the sink is typed as TTarget and values pass through the two
    /// converters.
    /// </summary>
    public static void CreateBidirectional<TSource, TTarget>([NotNull] Lifetime lifetime, [NotNull] IProperty<TSource> source,
      [NotNull] DependencyObject targetobject, [NotNull] DependencyProperty targetproperty,
      [NotNull] Func<TSource, TTarget> FConvertSourceToTarget, [NotNull] Func<TTarget, TSource> FConvertTargetToSource)
    {
      CreateBidirectional(lifetime,
        source,
        new DependencyPropertyChangeSink<TTarget>(lifetime, targetobject, targetproperty).Property,
        FConvertSourceToTarget, FConvertTargetToSource);
    }

    /// <summary>
    /// <para>When any source changes, evaluates an expression in one direction and sets the target.</para>
    /// </summary>
    public static void Create2<TSource1, TSource2, TTarget>([NotNull] Lifetime lifetime,
      [NotNull] IProperty<TSource1> source1, [NotNull] IProperty<TSource2> source2,
      [NotNull] IProperty<TTarget> target, [NotNull] Func<TSource1, TSource2, TTarget> FConvert,
      object token = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (source1 == null) throw new ArgumentNullException("source1");
      if (source2 == null) throw new ArgumentNullException("source2");
      if (target == null) throw new ArgumentNullException("target");
      if (FConvert == null) throw new ArgumentNullException("FConvert");

      var valueTargetInitial = default(TTarget);
      // The first action captures the target's current value now, and the second restores it when
      // the lifetime ends. For example, if the target was false and the binding sets it to true,
      // the target goes back to false on termination.
      lifetime.AddBracket(
        () => { valueTargetInitial = target.GetValue(token); },
        () => { target.SetValue(valueTargetInitial, token); });

      // Reads both sources fresh each time, so whichever source changed, the target receives
      // FConvert of the current pair. The token is passed only when writing the target.
      Action handleChange = () =>
        {
          var valueSource1 = source1.GetValue();
          var valueSource2 = source2.GetValue();
          var valueTarget = FConvert(valueSource1, valueSource2);
          target.SetValue(valueTarget, token);
        };

      source1.Change.Advise_NoAcknowledgement(lifetime, handleChange);
      source2.Change.Advise_NoAcknowledgement(lifetime, handleChange);

      // Computes the target once straight away, so it matches the sources before either of them
      // changes.
      handleChange();
    }

    /// <summary>
    /// <para>When any source changes, evaluates an expression in one direction and sets the target.</para>
    /// </summary>
    public static void Create3<TSource1, TSource2, TSource3, TTarget>([NotNull] Lifetime lifetime,
      [NotNull] IProperty<TSource1> source1, [NotNull] IProperty<TSource2> source2, [NotNull] IProperty<TSource3> source3,
      [NotNull] IProperty<TTarget> target, [NotNull] Func<TSource1, TSource2, TSource3, TTarget> FConvert,
      object token = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (source1 == null) throw new ArgumentNullException("source1");
      if (source2 == null) throw new ArgumentNullException("source2");
      if (source3 == null) throw new ArgumentNullException("source3");
      if (target == null) throw new ArgumentNullException("target");
      if (FConvert == null) throw new ArgumentNullException("FConvert");

      // Same restore-on-termination bracket as in Create2: the target gets back its pre-binding
      // value when the lifetime ends.
      var valueTargetInitial = default(TTarget);
      lifetime.AddBracket(
        () => { valueTargetInitial = target.GetValue(token); },
        () => { target.SetValue(valueTargetInitial, token); });

      // Any of the three sources triggers a full recomputation from all three current values.
      Action handleChange = () =>
        {
          var valueSource1 = source1.GetValue();
          var valueSource2 = source2.GetValue();
          var valueSource3 = source3.GetValue();
          var valueTarget = FConvert(valueSource1, valueSource2, valueSource3);
          target.SetValue(valueTarget, token);
        };

      source1.Change.Advise_NoAcknowledgement(lifetime, handleChange);
      source2.Change.Advise_NoAcknowledgement(lifetime, handleChange);
      source3.Change.Advise_NoAcknowledgement(lifetime, handleChange);

      // Initial sync, so the target is correct before the first change arrives.
      handleChange();
    }

    /// <summary>
    /// <para>When any source changes, evaluates an expression in one direction and sets the target.</para>
    /// </summary>
    public static void Create4<TSource1, TSource2, TSource3, TSource4, TTarget>([NotNull] Lifetime lifetime,
      [NotNull] IProperty<TSource1> source1, [NotNull] IProperty<TSource2> source2, [NotNull] IProperty<TSource3> source3,
      [NotNull] IProperty<TSource4> source4, [NotNull] IProperty<TTarget> target, [NotNull] Func<TSource1, TSource2, TSource3, TSource4, TTarget> FConvert,
      object token = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (source1 == null) throw new ArgumentNullException("source1");
      if (source2 == null) throw new ArgumentNullException("source2");
      if (source3 == null) throw new ArgumentNullException("source3");
      if (source4 == null) throw new ArgumentNullException("source4");
      if (target == null) throw new ArgumentNullException("target");
      if (FConvert == null) throw new ArgumentNullException("FConvert");

      // Captures the target's value now and restores it on termination, as in Create2 and Create3.
      var valueTargetInitial = default(TTarget);
      lifetime.AddBracket(
        () => { valueTargetInitial = target.GetValue(token); },
        () => { target.SetValue(valueTargetInitial, token); });

      Action handleChange = () =>
        {
          var valueSource1 = source1.GetValue();
          var valueSource2 = source2.GetValue();
          var valueSource3 = source3.GetValue();
          var valueSource4 = source4.GetValue();
          var valueTarget = FConvert(valueSource1, valueSource2, valueSource3, valueSource4);
          target.SetValue(valueTarget, token);
        };

      source1.Change.Advise_NoAcknowledgement(lifetime, handleChange);
      source2.Change.Advise_NoAcknowledgement(lifetime, handleChange);
      source3.Change.Advise_NoAcknowledgement(lifetime, handleChange);
      source4.Change.Advise_NoAcknowledgement(lifetime, handleChange);

      // Initial sync of the target from the four current source values.
      handleChange();
    }

    /// <summary>
    /// <para>Creates a property that evaluates an AND operation over boolean sources.</para>
    /// </summary>
    [NotNull, Obsolete("Use overload with lifetime.")]
    public static IProperty<bool> CreateAnd([NotNull] IProperty<bool> srcA, [NotNull] IProperty<bool> srcB)
    {
      if (srcA == null) throw new ArgumentNullException("srcA");
      if (srcB == null) throw new ArgumentNullException("srcB");
      // The name is built from the source ids: "A" and "B" give "(A,B).And". This overload has no
      // lifetime, so the binding uses EternalLifetime.Instance.
      var newProp = new Property<bool>("(" + srcA.Id.Id + "," + srcB.Id.Id + ").And");
      CreateAndMultibinding(EternalLifetime.Instance, srcA, srcB, newProp);
      return newProp;
    }

    /// <summary>
    /// <para>Creates a property that evaluates an AND operation over boolean sources.</para>
    /// </summary>
    [NotNull]
    public static IProperty<bool> CreateAnd([NotNull] Lifetime lifetime, [NotNull] IProperty<bool> srcA, [NotNull] IProperty<bool> srcB)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (srcA == null) throw new ArgumentNullException("srcA");
      if (srcB == null) throw new ArgumentNullException("srcB");
      // The new property belongs to the given lifetime, and the binding below uses the same
      // lifetime.
      var newProp = new Property<bool>(lifetime, "(" + srcA.Id.Id + "," + srcB.Id.Id + ").And");
      CreateAndMultibinding(lifetime, srcA, srcB, newProp);
      return newProp;
    }

    /// <summary>
    /// <para>Creates a multibinding with AND semantics.</para>
    /// </summary>
    public static void CreateAndMultibinding([NotNull] Lifetime lifetime, [NotNull] IProperty<bool> srcA, [NotNull] IProperty<bool> srcB, [NotNull] IProperty<bool> dst)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (srcA == null) throw new ArgumentNullException("srcA");
      if (srcB == null) throw new ArgumentNullException("srcB");
      if (dst == null) throw new ArgumentNullException("dst");
      // The composite combines both sources into one computed value. Flowing only from source
      // means writes to dst do not reach the sources. For example, a=true and b=false make dst
      // false.
      var cmp = CompositeProperty<bool, bool, bool>.Create(srcA, srcB, (a, b) => a && b);
      new PropertyBinding<bool, bool>(lifetime, cmp, dst, DataFlowDirection.FromSource);
    }

    /// <summary>
    /// <para>Creates a property that picks a source -- which may be null -- from a possibly-null source owner and flows its value.</para>
    /// </summary>
    public static void CreateCascading<TSourceOwner, TSource, TTarget>(Lifetime lifetime, [NotNull] IProperty<TSourceOwner> sourceowner,
      [NotNull] Func<TSourceOwner, IProperty<TSource>> FGetSourceFromOwner, [CanBeNull] IProperty<TSource> propSourceWhenNoOwner,
      [NotNull] IProperty<TTarget> target, DataFlowDirection direction = DataFlowDirection.FromSource) where TSourceOwner : class
    {
      if (sourceowner == null) throw new ArgumentNullException("sourceowner");
      if (target == null) throw new ArgumentNullException("target");
      if (FGetSourceFromOwner == null) throw new ArgumentNullException("FGetSourceFromOwner");

      // The binding starts on propSourceWhenNoOwner, which may be null. FlowInto then replaces
      // binding.Source with the owner's property on each owner change, and a null owner falls back
      // to propSourceWhenNoOwner.
      var binding = new PropertyBinding<TSource, TTarget>(lifetime, propSourceWhenNoOwner, target, direction);
      sourceowner.FlowInto(lifetime, binding.Source,
        owner => owner == null
          ? propSourceWhenNoOwner
          : FGetSourceFromOwner(owner));
    }

    [NotNull]
    public static IProperty<bool> CreateIsNotNull<T>([NotNull] this IProperty<T> source, [NotNull] Lifetime lifetime) where T : class
    {
      if (source == null) throw new ArgumentNullException("source");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      var newProp = new Property<bool>(lifetime, source.Id.Id + ".IsNotNull");

      // newProp is recomputed on each source change. A source with id "Doc" gives a property named
      // "Doc.IsNotNull".
      source.FlowInto(lifetime, newProp, arg => arg != null);

      return newProp;
    }

    [NotNull]
    public static IProperty<bool> CreateIsNull<T>([NotNull] this IProperty<T> source, [NotNull] Lifetime lifetime) where T : class
    {
      if (source == null) throw new ArgumentNullException("source");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      var newProp = new Property<bool>(lifetime, source.Id.Id + ".IsNull");

      // The mirror of CreateIsNotNull: true exactly when the source value is null.
      source.FlowInto(lifetime, newProp, arg => arg == null);
      return newProp;
    }

    [NotNull]
    public static IProperty<bool> CreateNot([NotNull] this IProperty<bool> source, [NotNull] Lifetime lifetime)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      var newProp = new Property<bool>(lifetime, source.Id.Id + ".Not");
      // newProp always holds the negation of the source, and writes to newProp do not flow back.
      source.FlowInto(lifetime, newProp, arg => !arg);
      return newProp;
    }

    /// <summary>
    /// <para>Creates a property that evaluates an Or operation over boolean sources.</para>
    /// </summary>
    [NotNull]
    public static IProperty<bool> CreateOr([NotNull] Lifetime lifetime, [NotNull] IProperty<bool> srcA, [NotNull] IProperty<bool> srcB)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (srcA == null) throw new ArgumentNullException("srcA");
      if (srcB == null) throw new ArgumentNullException("srcB");
      var newProp = new Property<bool>(lifetime, "(" + srcA.Id.Id + "," + srcB.Id.Id + ").Or");
      CreateOrMultibinding(lifetime, srcA, srcB, newProp);
      return newProp;
    }

    /// <summary>
    /// <para>Creates a multibinding with Or semantics.</para>
    /// </summary>
    public static void CreateOrMultibinding([NotNull] Lifetime lifetime, [NotNull] IProperty<bool> srcA, [NotNull] IProperty<bool> srcB, [NotNull] IProperty<bool> dst)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (srcA == null) throw new ArgumentNullException("srcA");
      if (srcB == null) throw new ArgumentNullException("srcB");
      if (dst == null) throw new ArgumentNullException("dst");
      // dst is true when either source is true. For example, false and true give true.
      var cmp = CompositeProperty<bool, bool, bool>.Create(srcA, srcB, (a, b) => a || b);
      new PropertyBinding<bool, bool>(lifetime, cmp, dst, DataFlowDirection.FromSource);
    }

    /// <summary>
    ///   <para>Always returns the null value.</para>
    /// </summary>
    /// <remarks>
    ///   <para>Could be useful to accept a property of a type.</para>
    /// </remarks>
    [NotNull]
    public static IProperty<TValue> Null<TValue>()
    {
      // Every call with the same TValue returns the same shared instance.
      return NullProperty<TValue>.Instance;
    }
  }
}
