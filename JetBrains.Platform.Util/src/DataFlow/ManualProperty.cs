/*
 * Creates an IProperty whose value changes are passed one way to a caller-supplied setter. Each
 * overload either fills in a default lifetime or initial value and forwards, or builds a Property
 * itself and advises the setter on its Change signal under the same lifetime.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.DataFlow.Infra;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Provides means for construction of IProperty implementation allowing to assign its value manually.
  /// </summary>
  /// <remarks>
  /// Changes of the property value are passed one way to the given setter.
  /// </remarks>
  [DebuggerStepThrough]
  public static class ManualProperty
  {
    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] string id, [NotNull] Action<TValue> setter)
    {
      // With no initial value, the property starts at default(TValue), e.g. 0 for int or null for
      // a reference type.
      return Create(EternalLifetime.Instance, id, default(TValue), setter);
    }

    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] Lifetime lifetime, [NotNull] string id, [NotNull] Action<TValue> setter)
    {
      return Create(lifetime, id, default(TValue), setter);
    }

    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] string id, TValue initialvalue, [NotNull] Action<TValue> setter)
    {
      return Create(EternalLifetime.Instance, id, initialvalue, setter);
    }

    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] Lifetime lifetime, [NotNull] string id, TValue initialvalue, [NotNull] Action<TValue> setter)
    {
      // Only this overload checks lifetime for null.
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      var result = new Property<TValue>(lifetime, id, initialvalue);
      // The setter receives args.New, the value after each change.
      result.Change.Advise_NoAcknowledgement(lifetime, args => setter(args.New));
      return result;
    }

    [NotNull]
    public static IProperty<TValue> Create<TValue>([NotNull] string id, [NotNull] Func<TValue> getter, [NotNull] Action<TValue> setter)
    {
      return Create(EternalLifetime.Instance, id, getter, setter);
    }

    [NotNull]
    public static IProperty<TValue> Create<TValue>(Lifetime lifetime, [NotNull] string id, [NotNull] Func<TValue> getter, [NotNull] Action<TValue> setter)
    {
      // The getter is called only once here, to seed the initial value; later reads come from the
      // property.
      var result = new Property<TValue>(lifetime, id, getter());
      result.Change.Advise_NoAcknowledgement(lifetime, args => setter(args.New));
      return result;
    }
  }
}
