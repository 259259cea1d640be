/*
 * Connects WPF dependency properties with data-flow IProperty objects, keeping each connection
 * only while the given lifetime is alive. The Create overloads wrap a dependency property: they
 * copy its current value into a new IProperty, then write the IProperty's later new values back
 * through SetValue. The overload taking a routed event also reads the dependency property back
 * each time that event arrives. The FlowInto overloads are one-way: they push a source property's
 * changes into a dependency property, optionally through a converter.
 */
using System;
using System.Windows;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  public static class DependencyPropertyWrapper
  {
    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] Lifetime lifetime, [NotNull] DependencyObject dependencyobject, [NotNull] DependencyProperty dependencyproperty, bool bSinkEvents)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (dependencyobject == null)
        throw new ArgumentNullException("dependencyobject");
      if (dependencyproperty == null)
        throw new ArgumentNullException("dependencyproperty");

      // When events are sunk, DependencyPropertyChangeSink builds and owns the property, and the
      // rest of this method is skipped.
      if (bSinkEvents)
        return new DependencyPropertyChangeSink<TValue>(lifetime, dependencyobject, dependencyproperty).Property;

      var dataflowproperty = new Property<TValue>(lifetime, DependencyPropertyChangeSink<TValue>.CreatePropertyId(dependencyobject, dependencyproperty));
      // When this check fails, the property keeps its default value and no binding is made.
      if (DependencyPropertyChangeSink<TValue>.CheckDependencyPropertyType(dependencyobject, dependencyproperty))
      {
        // The value is seeded before the write-back binding is attached, so this first copy is not
        // written back into the dependency object.
        dataflowproperty.Value = (TValue) dependencyobject.GetValue(dependencyproperty);
        // WPF's SetValue throws for a read-only dependency property, so such properties only get
        // the initial copy.
        if (!dependencyproperty.ReadOnly)
          BindDataFlowToDependency(lifetime, dataflowproperty, dependencyobject, dependencyproperty);
      }

      return dataflowproperty;
    }

    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] Lifetime lifetime, [NotNull] UIElement owner, [NotNull] DependencyProperty dependencyproperty, [CanBeNull] RoutedEvent @event)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (owner == null)
        throw new ArgumentNullException("owner");
      if (dependencyproperty == null)
        throw new ArgumentNullException("dependencyproperty");

      // Unlike the other overload, the lifetime is not given to the Property; here it governs only
      // the bindings made below.
      var dataflowproperty = new Property<TValue>(DependencyPropertyChangeSink<TValue>.CreatePropertyId(owner, dependencyproperty));
      if (DependencyPropertyChangeSink<TValue>.CheckDependencyPropertyType(owner, dependencyproperty))
      {
        dataflowproperty.Value = (TValue) owner.GetValue(dependencyproperty);
        BindDataFlowToDependency(lifetime, dataflowproperty, owner, dependencyproperty);
        // Without an event the binding is one-way, from the data-flow property into the dependency
        // property.
        if (null != @event)
          BindDependencyToDataFlow_RoutedEvent(lifetime, dataflowproperty, owner, dependencyproperty, @event);
      }
      return dataflowproperty;
    }

    [Obsolete("Use overload with lifetime.")]
    public static IDisposable FlowInto<TSource>([NotNull] this IProperty<TSource> propSource, [NotNull] DependencyObject doTarget, [NotNull] DependencyProperty dpropTarget)
    {
      if (propSource == null)
        throw new ArgumentNullException("propSource");
      if (doTarget == null)
        throw new ArgumentNullException("doTarget");
      if (dpropTarget == null)
        throw new ArgumentNullException("dpropTarget");

      // Disposable.Empty is returned so callers can dispose the result unconditionally; otherwise
      // disposing the subscription stops the updates.
      if (!DependencyPropertyChangeSink<TSource>.CheckDependencyPropertyType(doTarget, dpropTarget))
        return Disposable.Empty;

      return IPropertySignalEx_ObsoleteWithoutLifetime.Advise_HasNew(propSource.Change, (PropertyChangedEventArgs<TSource> args) =>
      {
        doTarget.SetValue(dpropTarget, args.New);
      });
    }

    public static void FlowInto<TSource>([NotNull] this IProperty<TSource> propSource, [NotNull] Lifetime lifetime, [NotNull] DependencyObject doTarget, [NotNull] DependencyProperty dpropTarget)
    {
      if (propSource == null)
        throw new ArgumentNullException("propSource");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (doTarget == null)
        throw new ArgumentNullException("doTarget");
      if (dpropTarget == null)
        throw new ArgumentNullException("dpropTarget");

      if (!DependencyPropertyChangeSink<TSource>.CheckDependencyPropertyType(doTarget, dpropTarget, true))
        return;
      // Captured once, before subscribing; a change with no new value, such as a reset, puts this
      // original value back on the target.
      object valueTargetInitial = doTarget.GetValue(dpropTarget);

      propSource.Change.Advise(lifetime, args =>
      {
        doTarget.SetValue(dpropTarget, args.HasNew ? args.New : valueTargetInitial);
      });
    }

    /// <summary>
    /// Shows the element while the flag is true and collapses it while it is false, for the lifetime.
    /// </summary>
    public static void FlowIntoVisibility([NotNull] this IProperty<bool> propSource, [NotNull] Lifetime lifetime, [NotNull] UIElement element)
    {
      // The check inside the converting overload is made against Visibility, the converted type,
      // not against bool.
      propSource.FlowInto(lifetime, element, UIElement.VisibilityProperty, visible => visible ? Visibility.Visible : Visibility.Collapsed);
    }

    public static void FlowInto<TSource, TTarget>([NotNull] this IProperty<TSource> propSource, [NotNull] Lifetime lifetime, [NotNull] DependencyObject doTarget, [NotNull] DependencyProperty dpropTarget, [NotNull] Func<TSource, TTarget> FConvert)
    {
      if (propSource == null)
        throw new ArgumentNullException("propSource");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (doTarget == null)
        throw new ArgumentNullException("doTarget");
      if (dpropTarget == null)
        throw new ArgumentNullException("dpropTarget");
      if (FConvert == null)
        throw new ArgumentNullException("FConvert");

      // The property is checked against TTarget because the converter's result, not the source
      // value, is what gets stored.
      if (!DependencyPropertyChangeSink<TTarget>.CheckDependencyPropertyType(doTarget, dpropTarget))
        return;
      object valueTargetInitial = doTarget.GetValue(dpropTarget);

      propSource.Change.Advise(lifetime, args =>
      {
        // FConvert runs only for changes that carry a new value; restoring the initial value
        // bypasses it.
        doTarget.SetValue(dpropTarget, args.HasNew ? FConvert(args.New) : valueTargetInitial);
      });
    }

    private static void BindDataFlowToDependency<TValue>([NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> property, [NotNull] DependencyObject dependencyobject, [NotNull] DependencyProperty dependencyproperty)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (property == null)
        throw new ArgumentNullException("property");
      if (dependencyobject == null)
        throw new ArgumentNullException("dependencyobject");
      if (dependencyproperty == null)
        throw new ArgumentNullException("dependencyproperty");

      // Advise_HasNew skips changes without a new value, so clearing the data-flow property leaves
      // the dependency property unchanged.
      property.Change.Advise_HasNew(lifetime, args =>
      {
        dependencyobject.SetValue(dependencyproperty, args.New);
      });
    }

    private static void BindDependencyToDataFlow_RoutedEvent<TValue>([NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> property, [NotNull] UIElement owner, [NotNull] DependencyProperty dependencyproperty, [NotNull] RoutedEvent @event)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (property == null)
        throw new ArgumentNullException("property");
      if (owner == null)
        throw new ArgumentNullException("owner");
      if (dependencyproperty == null)
        throw new ArgumentNullException("dependencyproperty");
      if (@event == null)
        throw new ArgumentNullException("event");

      // The event arguments are ignored, and the current dependency property value is re-read on
      // each raise.
      RoutedEventHandler FHandler = delegate { property.Value = (TValue) owner.GetValue(dependencyproperty); };

      // Passing true for handledEventsToo makes the handler fire even when another handler marked
      // the event handled; the handler is removed when the lifetime terminates.
      lifetime.AddBracket(
        () => owner.AddHandler(@event, FHandler, true),
        () => owner.RemoveHandler(@event, FHandler)
      );
    }
  }
}
