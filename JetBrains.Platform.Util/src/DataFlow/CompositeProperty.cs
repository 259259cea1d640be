/*
 * Keeps a target property equal to a composer function applied to the current values of two source
 * properties. The constructor builds the target and subscribes to both sources' Change for the
 * given lifetime. It then computes the first value at once. After that, each change of either
 * source recomposes the target from both current values. By default the target is wrapped
 * read-only with a static token, and OnAnySourceChanged passes that same token when it writes.
 */
using System;
using System.Diagnostics;

using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public class CompositeProperty<TSourceOne, TSourceTwo, TTarget>
  {
    public delegate TTarget ComposerDelegate(TSourceOne valueOne, TSourceTwo valueTwo);

    private readonly ComposerDelegate myComposer;

    private readonly IProperty<TSourceOne> mySourceOne;
    private readonly IProperty<TSourceTwo> mySourceTwo;
    private readonly Property<TTarget> myTarget;
    protected static readonly StandardPreconditions.ReadonlyToken myReadonlyToken = new StandardPreconditions.ReadonlyToken("CompositeProperty`3");

    protected CompositeProperty([NotNull] Lifetime lifetime, [NotNull] IProperty<TSourceOne> propertySourceOne, [NotNull] IProperty<TSourceTwo> propertySourceTwo, [NotNull] ComposerDelegate composer) {
      if (lifetime == null) {
        throw new ArgumentNullException("lifetime");
      }

      if (propertySourceOne == null) {
        throw new ArgumentNullException("propertySourceOne");
      }

      if (propertySourceTwo == null) {
        throw new ArgumentNullException("propertySourceTwo");
      }

      if (composer == null) {
        throw new ArgumentNullException("composer");
      }

      mySourceOne = propertySourceOne;
      mySourceTwo = propertySourceTwo;
      myComposer = composer;

      // The target id joins both source ids; for example, sources with ids "A" and "B" give
      // "(A+B)".
      var property = new Property<TTarget>(lifetime, "(" + mySourceOne.Id.Id + "+" + mySourceTwo.Id.Id + ")");
      // DecorateProperty is virtual and is called from this constructor, so an override runs
      // before the derived constructor body has set any of its own fields.
      myTarget = DecorateProperty(lifetime, property);

      mySourceOne.Change.Advise_NoAcknowledgement(lifetime, OnAnySourceChanged);
      mySourceTwo.Change.Advise_NoAcknowledgement(lifetime, OnAnySourceChanged);

      // Gives the target its first composed value now, instead of waiting for the first source
      // change.
      OnAnySourceChanged();
    }

    /// <summary>
    /// The default makes the target read-only with myReadonlyToken. A subclass may return the
    /// property unchanged.
    /// </summary>
    protected virtual Property<TTarget> DecorateProperty(Lifetime lifetime, Property<TTarget> property)
    {
      return property.EnsureReadonly(myReadonlyToken);
    }

    public ComposerDelegate Composer {
      get { return myComposer; }
    }

    public IProperty<TSourceOne> SourceOne {
      get { return mySourceOne; }
    }

    public IProperty<TSourceTwo> SourceTwo {
      get { return mySourceTwo; }
    }

    [Obsolete("Use overload with lifetime.")]
    public static IProperty<TTarget> Create(IProperty<TSourceOne> propertySourceOne, IProperty<TSourceTwo> propertySourceTwo, ComposerDelegate composer) {
      // With EternalLifetime, the subscriptions on both sources are never ended.
      return Create(EternalLifetime.Instance, propertySourceOne, propertySourceTwo, composer);
    }

    public static IProperty<TTarget> Create(Lifetime lifetime, IProperty<TSourceOne> propertySourceOne, IProperty<TSourceTwo> propertySourceTwo, ComposerDelegate composer)
    {
      // Only the target is returned; the composite object itself is not handed out.
      return new CompositeProperty<TSourceOne, TSourceTwo, TTarget>(lifetime, propertySourceOne, propertySourceTwo, composer).Target;
    }

    private void OnAnySourceChanged() {
      // Reads both sources at the moment of the call, so the result always combines their current
      // values.
      Target.SetValue(Composer(SourceOne.Value, SourceTwo.Value), myReadonlyToken);
    }

    protected IProperty<TTarget> Target
    {
      get { return myTarget; }
    }
  }
}
