using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Contains a fluent API for contraining properties with things like validators and coercion logic. They are
  /// designed to be chained together to aggregate restrictions -- where possible, they'll infer intent and stack as
  /// expected. Otherwise they raise an exception or otherwise express discontent with the lacking condition.
  /// </summary>
  public static class PropertyValidatorFluent
  {
    /// <SUMMARY>
    /// Adds a validator that will prevent setting values out of the specified range.
    /// </SUMMARY>
    /// <REMARKS>
    /// In addition to attaching, the current value of the property will be checked and updated if necessary.
    /// </REMARKS>
    /// <GENPARAM>The value the property contains; must be IComparable of itself.</GENPARAM>
    /// <PARAM NAME="property">The property to extend; usually a returned value from a factory method.</PARAM>
    /// <PARAM NAME="min">The minimum value to allow; see remarks.</PARAM>
    /// <PARAM NAME="max">The maximum value to allow; see remarks.</PARAM>
    /// <RETURNS>The received property passed through untouched, for chaining.</RETURNS>
    /// <EXCEPTION CREF="InvalidOperationException">The specified minimum must be smaller than the specified maximum.</EXCEPTION>

    [NotNull]
    public static Property<TValue> CoerceToRange<TValue>([NotNull] this Property<TValue> property, TValue min, TValue max) where TValue : IComparable<TValue>
    {
      // Equal bounds are allowed, so min == max pins the property to a single value; only an
      // inverted range is rejected.
      if (min.CompareTo(max) > 0)
        throw new InvalidOperationException("The minimum must not be above the maximum.");

      var value = property.Value;
      // The current value is clamped before the validator is attached, so these assignments cannot
      // be cancelled by it. For a range of 0 to 10, a value of -3 becomes 0 and 15 becomes 10.
      if (value.CompareTo(min) < 0)
        property.Value = min;
      // This reads property.Value again instead of the local, so the check sees the value after
      // the lower clamp.
      if (property.Value.CompareTo(max) > 0)
        property.Value = max;

      // Create a validator for the remaining duration of the property's life.
      Action<BeforePropertyChangedEventArgs<TValue>> validator = args =>
      {
        // Acknowledgement passes are skipped so that only real proposed changes are judged; the
        // cancel decision is made once per change.
        if (args.IsAcknowledging)
          return;

        var value1 = args.New;
        // Cancelling silently rejects an out-of-range value and the old value stays; nothing is
        // thrown, unlike EnsureInitonly.
        if (value1.CompareTo(min) < 0 || args.New.CompareTo(max) > 0)
          args.Cancel = true;
      };
      // The validator uses the eternal lifetime, so it is never removed and lasts as long as the
      // property; clamping again with a different range adds a second validator alongside this
      // one.
      property.BeforeChange.Advise(EternalLifetime.Instance, validator);

      // And we're done!
      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that will prevent setting invalid enum values (i.e. values that are not in the enum type).
    /// Note that the underlying property value can still be of a different numeric type or otherwise hold junk, like
    /// it would if it was set via a cast.
    /// </SUMMARY>

    [NotNull]
    public static Property<TValue> EnsureEnum<TValue>([NotNull] this Property<TValue> property)
    {
      // The validator is bound to the eternal lifetime, so calling this twice attaches two
      // validators.
      PropertyValidator.CreateEnumValidator(property, EternalLifetime.Instance);
      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that will prevent setting invalid enum values (i.e. values that are not in the enum type).
    /// Note that the underlying property value can still be of a different numeric type or otherwise hold junk, like
    /// it would if it was set via a cast.
    /// </SUMMARY>

    [NotNull]
    public static IProperty<TValue> EnsureEnum<TValue>([NotNull] this IProperty<TValue> property)
    {
      PropertyValidator.CreateEnumValidator(property, EternalLifetime.Instance);
      return property;
    }

    /// <SUMMARY>
    /// Makes the property an initonly property.
    /// </SUMMARY>
    /// <REMARKS>
    /// <para>
    /// An initonly property is one which may only be set once to determine its initial value. After it obtains a value
    /// once, all subsequent set attempts are blocked and raise a validation error.
    /// </para>
    /// <para>
    /// Setting the property to a value before it's been given the initial value raises a validation error.
    /// </para>
    /// </REMARKS>

    [NotNull]
    public static Property<TValue> EnsureInitonly<TValue>([NotNull] this Property<TValue> property)
    {
      // The null check comes before the closure is built, so a null property fails here with a
      // clear argument name.
      if (property == null)
        throw new ArgumentNullException("property");

      // The flag is captured by the closure and shared by every change on this property. The first
      // change sets it and every later change throws.
      var oncetoken = false;
      // Unlike CoerceToRange, this handler throws instead of setting Cancel, so a second
      // assignment surfaces to the caller as PropertyValidationException.
      IPropertySignalEx.Advise_NoAcknowledgement(property.BeforeChange, EternalLifetime.Instance, delegate(BeforePropertyChangedEventArgs<TValue> args)
        {
          if (oncetoken)
            throw new PropertyValidationException(args.Property, args.New,
              "The value of this property cannot be changed after it's initially assigned.");
          oncetoken = true;
        });

      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that will prevent setting values above the specified maximum.
    /// </SUMMARY>
    /// <REMARKS>
    /// Values lower than the maximum are allowed due to the computability of the IComparable. Use the other overload of the signal
    /// properties to determine both minimum and maximum values, or use this with <SEE CREF="EnsureNotBelow"/> to stack contraints.
    /// </REMARKS>
    /// <GENPARAM>The object to extend.</GENPARAM>
    /// <PARAM NAME="property">The property to add the constraint to.</PARAM>
    /// <PARAM NAME="max">The maximum value to permit. Values above it will be blocked.</PARAM>
    /// <RETURNS>Returns the same property, for chaining.</RETURNS>

    [NotNull]
    public static Property<TValue> EnsureNotAbove<TValue>([NotNull] this Property<TValue> property, TValue max) where TValue : IComparable<TValue>
    {
      PropertyValidator.CreateMaximumValidator(property, EternalLifetime.Instance, max);
      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that will prevent setting values below the specified minimum.
    /// </SUMMARY>

    [NotNull]
    public static Property<TValue> EnsureNotBelow<TValue>([NotNull] this Property<TValue> property, TValue min) where TValue : IComparable<TValue>
    {
      PropertyValidator.CreateMinimumValidator(property, EternalLifetime.Instance, min);
      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that will prevent setting values outside the specified range.
    /// </SUMMARY>

    [NotNull]
    public static Property<TValue> EnsureNotOutside<TValue>([NotNull] this Property<TValue> property, TValue min, TValue max) where TValue : IComparable<TValue>
    {
      // Two independent validators are stacked here. Unlike CoerceToRange, min is not checked
      // against max, so min > max blocks every value.
      return property.EnsureNotBelow(min).EnsureNotAbove(max);
    }

    /// <SUMMARY>
    /// Adds a validator that prevents modifications unless the token is touched.
    /// </SUMMARY>
    /// <REMARKS>
    /// This is a passive validator; if a value is already assigned when it is attached, the property will not be
    /// changed. Use <see cref="EnsureInitonly{TValue}"/> for static readonly properties.
    /// 
    /// Only the currently attached token is accepted. The current implementation does not maintain an internal
    /// reference count, so reentrancy and weird stacking with multiple tokens results in undefined behavior.
    /// </REMARKS>
    /// <GENPARAM>The type of the value stored by the property.</GENPARAM>
    /// <PARAM NAME="property">The property to guard the value of.</PARAM>
    /// <PARAM NAME="token">
    /// The token that must be specified to alter the value of the property. The property will remove its hook when
    /// this token is revoked or if it is <c>null</c>.
    /// </PARAM>
    /// <RETURNS>Returns the same property, for chaining.</RETURNS>

    [NotNull]
    public static Property<TValue> EnsureReadonly<TValue>([NotNull] this Property<TValue> property, [CanBeNull] ReadonlyToken token)
    {
      // A null token is passed through as is; how it is handled is left to
      // CreateReadonlyValidator.
      PropertyValidator.CreateReadonlyValidator(property, EternalLifetime.Instance, token);
      return property;      
    }

    /// <SUMMARY>
    /// Adds a validator that prevents modifications unless the token is touched.
    /// </SUMMARY>
    /// <REMARKS>
    /// This is a passive validator; if a value is already assigned when it is attached, the property will not be
    /// changed. Use <see cref="EnsureInitonly{TValue}"/> for static readonly properties.
    /// 
    /// Only the currently attached token is accepted. The current implementation does not maintain an internal
    /// reference count, so reentrancy and weird stacking with multiple tokens results in undefined behavior.
    /// </REMARKS>
    /// <GENPARAM>The type of the value stored by the property.</GENPARAM>
    /// <PARAM NAME="property">The property to guard the value of.</PARAM>
    /// <PARAM NAME="token">
    /// The token that must be specified to alter the value of the property. The property will remove its hook when
    /// this token is revoked or if it is <c>null</c>.
    /// </PARAM>
    /// <RETURNS>Returns the same property, for chaining.</RETURNS>

    [NotNull]
    public static IProperty<TValue> EnsureReadonly<TValue>([NotNull] this IProperty<TValue> property, [CanBeNull] ReadonlyToken token)
    {
      PropertyValidator.CreateReadonlyValidator(property, EternalLifetime.Instance, token);
      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that insures access does not happen from a different thread.
    /// </SUMMARY>
    /// <REMARKS>
    /// <para>
    /// Thread affinity validators are passive. That is, if the property holds a non-null value when the validator is
    /// attached to it, no exception will occur until the next time the property is read or set. No checks are done on
    /// attaching to the property.
    /// </para>
    /// <para>
    /// Thread affinity validators may only be updated from their affined thread. Reentrancy is not supported. Multiple
    /// threads may read a thread-affined property.
    /// </para>
    /// </REMARKS>
    /// <GENPARAM>The value the property contains.</GENPARAM>
    /// <PARAM NAME="property">The property to thread-affine.</PARAM>
    /// <RETURNS>Returns the same property, for chaining.</RETURNS>

    [NotNull]
    public static Property<TValue> EnsureThisThread<TValue>([NotNull] this Property<TValue> property)
    {
      // The thread is captured when this call is made, so the property is tied to the thread that
      // calls this method, not to the thread that created the property.
      PropertyValidator.CreateThreadAffinityValidator(property, EternalLifetime.Instance, Thread.CurrentThread);
      return property;
    }

    /// <SUMMARY>
    /// Adds a validator that that insures access does not happen from a different thread.
    /// </SUMMARY>
    /// <REMARKS>
    /// <PARAM NAME="lifetime">The lifetime which determines the validator's own lifetime and the termination condition.</PARAM>
    /// <para>
    /// Thread affinity validators are passive. That is, if the property holds a non-null value when the validator is
    /// attached to it, no exception will occur until the next time the property is read or set. No checks are done on
    /// attaching to the property.
    /// </para>
    /// <para>
    /// Thread affinity validators may only be updated from their affined thread. Reentrancy is not supported. Multiple
    /// threads may read a thread-affined property.
    /// </para>
    /// </REMARKS>
    /// <GENPARAM>The value the property contains.</GENPARAM>
    /// <PARAM NAME="property">The property to thread-affine.</PARAM>
    /// <RETURNS>Returns the same property, for chaining.</RETURNS>

    [NotNull]
    public static IProperty<TValue> EnsureThisThread<TValue>([NotNull] this IProperty<TValue> property, [NotNull] Lifetime lifetime)
    {
      // Unlike the Property overload, this one takes a caller lifetime, so the affinity ends when
      // that lifetime terminates.
      if (property == null)
        throw new ArgumentNullException("property");

      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // Thread.CurrentThread is read at call time; any later caller on another thread is checked
      // against this one.
      PropertyValidator.CreateThreadAffinityValidator(property, lifetime, Thread.CurrentThread);
      return property;
    }
  }
}
