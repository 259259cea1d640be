using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Extension;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Provides extensions and helpers for <see cref="IProperty{T}"/>.
  /// </summary>
  public static class IPropertyEx
  {
    /// <summary>
    /// Pre-configured method which writes the specified value into the property.
    /// </summary>
    /// <typeparam name="TValue">User type associated with the property.</typeparam>
    /// <param name="property">Property instance to write the value into.</param>
    /// <param name="lifetime">Lifetime of the little dispatcher action.</param>
    /// <param name="dispatcher">Dispatcher to invoke the action on.</param>
    /// <param name="value">The value to set.</param>
    /// <param name="cookie">Cookie.</param>
    public static void BeginSetValue<TValue> (
      [NotNull] this IProperty<TValue> property,
      [NotNull] Lifetime lifetime,
      [NotNull] JetDispatcher dispatcher,
      TValue value,
      object cookie = null)
    {
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");

      dispatcher.BeginInvoke(lifetime, string.Format("SetValue({0})", property.Id), delegate
      {
        property.SetValue(value, cookie);
      });
    }


    /// <summary>
    /// Creates a new property which is the copy of the <paramref name="propSource"/>
    /// with explicitly casted values.
    /// </summary>
    /// <typeparam name="TTarget">The type of value in the target property.</typeparam>
    /// <param name="propSource">The property to copy values from.</param>
    /// <param name="lifetime">Lifetime of a duplicating process.</param>
    /// <returns>The duplicated property which owns all target types.</returns>
    [NotNull]
    public static IProperty<TTarget> Cast<TTarget> ([NotNull] this IUntypedProperty propSource, [NotNull] Lifetime lifetime)
    {
      if (propSource == null)
        throw new ArgumentNullException("propSource");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      var propTarget = new Property<TTarget>(string.Format("{0}.Cast({1})", propSource.Id.Id, typeof(TTarget).Name));
      // The target property is tied to the lifetime, so it is torn down together with the
      // subscription below.
      lifetime.Add(propTarget);

      // The source's current value is read again instead of using the event arguments, which are
      // untyped here.
      propSource.Change.Advise(delegate(object args)
      {
        var valueSource = propSource.GetValue();
        // Null, or a value that is not a TTarget, becomes default(TTarget). The target always
        // receives a write on every source change.
        var valueTarget =
          Equals(valueSource, null) ? default(TTarget) :
            valueSource is TTarget ? (TTarget) valueSource : default(TTarget);

        // A value that cannot be converted is logged rather than thrown. The target still gets
        // default(TTarget) in that case.
        if (!Equals(valueSource, null) && !(valueSource is TTarget))
        {
          var exc = new InvalidCastException("The source property value could not be coerced to the target type.");
          Logger.LogException(exc);
        }

        propTarget.SetValue(valueTarget);
      }, lifetime);

      return propTarget;
    }


    /// <summary>
    /// Adds an incoming event to the <paramref name="target"/>'s grouping queue to eventually obtain the last event with setting <paramref name="target"/>'s value.
    /// </summary>
    public static void FlowDeferredInto<TValue>([NotNull] this IProperty<TValue> source, [NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> target)
    {
      // The dispatcher is looked up again at every change, so the deferred write runs on whichever
      // thread raised that change.
      FlowDeferredIntoCore(source, lifetime, () => JetDispatcher.CurrentDispatcher, target);
    }


    /// <summary>
    /// Adds an incoming event to the <paramref name="target"/>'s grouping queue to eventually obtain the last event with setting <paramref name="target"/>'s value.
    /// </summary>
    public static void FlowDeferredInto<TValue>([NotNull] this IProperty<TValue> source, [NotNull] Lifetime lifetime, [NotNull] JetDispatcher dispatcher, [NotNull] IProperty<TValue> target)
    {
      if (dispatcher == null)
        throw new ArgumentNullException("dispatcher");

      // The dispatcher is fixed when the subscription is made, whatever thread later raises a
      // change.
      FlowDeferredIntoCore(source, lifetime, () => dispatcher, target);
    }


    /// <inheritdoc cref="ISignalEx.FlowInto{T}(JetBrains.DataFlow.ISignal{T},Lifetime,IProperty{T})"/>
    public static void FlowInto<TValue> (
      [NotNull] this IProperty<TValue> source,
      [NotNull] Lifetime lifetime,
      [NotNull] IProperty<TValue> target)
    {
      source.Change.Advise(lifetime,
        (PropertyChangedEventArgs<TValue> args) => {
          // Changes that carry no new value are not forwarded, so the target keeps its last value.
          if (args.HasNew)
            target.SetValue(args.New);
        });
    }


    /// <inheritdoc cref="ISignalEx.FlowInto{T,V}(JetBrains.DataFlow.ISignal{T},Lifetime,IProperty{V},System.Func{T,V})"/>
    public static void FlowInto<TSource, TTarget> (
      [NotNull] this IProperty<TSource> source,
      [NotNull] Lifetime lifetime,
      [NotNull] IProperty<TTarget> target,
      [NotNull] Func<TSource, TTarget> FConverter)
    {
      source.Change.Advise(lifetime,
        (PropertyChangedEventArgs<TSource> args) => {
          // The converter runs only when there is a new value. The target receives the converter's
          // result, not the raw value.
          if (args.HasNew)
            target.SetValue(FConverter(args.New));
        });
    }


    /// <inheritdoc cref="ISignalEx.FlowIntoReadonly{T,V}(JetBrains.DataFlow.ISignal{T},JetBrains.DataFlow.Lifetime,IProperty{V},System.Func{T,V},JetBrains.DataFlow.StandardPreconditions.ReadonlyToken)"/>
    public static void FlowIntoReadonly<TSource, TTarget> (
      [NotNull] this IProperty<TSource> source,
      [NotNull] Lifetime lifetime,
      [NotNull] IProperty<TTarget> target,
      [NotNull] Func<TSource, TTarget> FConverter,
      [CanBeNull] ReadonlyToken token)
    {
      #region Preconditions
      if (source == null)
        throw new ArgumentNullException("source");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (target == null)
        throw new ArgumentNullException("target");
      if (FConverter == null)
        throw new ArgumentNullException("FConverter");
      #endregion

      source.Change.Advise(lifetime,
        (PropertyChangedEventArgs<TSource> args) => {
          // The token is passed on with each write, so a target locked by a readonly validator
          // under this token still accepts these writes.
          if (args.HasNew)
            target.SetValue(FConverter(args.New), token);
        });
    }


    /// <inheritdoc cref="ISignalEx.FlowIntoReadonly{T}(JetBrains.DataFlow.ISignal{T},JetBrains.DataFlow.Lifetime,IProperty{T},JetBrains.DataFlow.StandardPreconditions.ReadonlyToken)"/>
    public static void FlowIntoReadonly<TValue> (
      [NotNull] this IProperty<TValue> source,
      [NotNull] Lifetime lifetime,
      [NotNull] IProperty<TValue> target,
      ReadonlyToken token)
    {
      #region Preconditions
      if (source == null)
        throw new ArgumentNullException("source");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      #endregion

      source.Change.Advise(lifetime,
        (PropertyChangedEventArgs<TValue> args) => {
          // The token is passed on with each write, so the target's readonly validator can let
          // these writes through.
          if (args.HasNew)
            target.SetValue(args.New, token);
        });
    }

    /// <inheritdoc cref="ISignalEx.FlowInto_Grouped{T}(JetBrains.DataFlow.ISignal{T},JetBrains.DataFlow.Lifetime,JetBrains.DataFlow.ISignal{T},JetBrains.Threading.ForEachHandler)"/>
    public static void FlowInto_Grouped<TValue> ([NotNull] this IProperty<TValue> source,
                                                 [NotNull] Lifetime lifetime, [NotNull] IProperty<TValue> target,
                                                 [NotNull] GroupingEvent grouper,
                                                 ReadonlyToken token = null)
    {
      #region Preconditions

      if (source == null)
        throw new ArgumentNullException("source");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (target == null)
        throw new ArgumentNullException("target");
      if (grouper == null)
        throw new ArgumentNullException("grouper");

      #endregion

      // When the grouper fires, the source is read at that moment. Only the value current at the
      // end of the group reaches the target, whatever happened in between.
      grouper.Outgoing.Advise(lifetime, (isCancel) => target.SetValue(source.GetValue(), token));
      ((ISignal<PropertyChangedEventArgs<TValue>>) source.Change).FlowInto(lifetime, grouper.IncomingDontProlongate);
    }


    /// <include file='BaseProperty.xdoc' path='members[@name="BaseProperty:Invert()"]/*'/>
    [NotNull]
    public static IProperty<bool> Invert ([NotNull] this IProperty<bool> property, [NotNull] Lifetime lifetime)
    {
      return PropertyBinding.CreateNot(property, lifetime);
    }


    /// <include file='BaseProperty.xdoc' path='members[@name="BaseProperty:LogChanges(System.String)"]/*'/>
    public static void LogChanges<TValue> ([NotNull] this IProperty<TValue> property, [NotNull] Lifetime lifetime, [NotNull] string prefix)
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (prefix == null)
        throw new ArgumentNullException("prefix");
      #endregion

      // An empty prefix adds nothing. For example, "Build" gives "[Build] " in front of each
      // logged line.
      var sPrefixOrNothing = prefix.Length > 0 ? string.Format("[{0}] ", prefix) : "";
      property.Change.Advise(
        lifetime,
        (PropertyChangedEventArgs<TValue> args) => Logger.LogMessage(
          "{0}{1}: {2} -> {3}.",
          sPrefixOrNothing,
          args.Property.Id,
          StringUtil.QuoteIfNeeded(
            !args.HasOld ? "<N/A>"
              : (!typeof(TValue).IsValueType && Equals(args.Old, default(TValue)))
                  ? "<NULL>"
                  : args.Old.ToString()
          ),
          StringUtil.QuoteIfNeeded(
            !args.HasNew ? "<N/A>"
              : (!typeof(TValue).IsValueType && Equals(args.New, default(TValue)))
                  ? "<NULL>"
                  : args.New.ToString()
          )));
    }


    /// <include file='BaseProperty.xdoc' path='members[@name="BaseProperty:LogChangesAndStacktraces()"]/*'/>
    public static void LogChangesAndStacktraces<TValue> ([NotNull] this IProperty<TValue> property, [NotNull] Lifetime lifetime)
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      #endregion

      property.Change.Advise(
        lifetime,
        (PropertyChangedEventArgs<TValue> args) => Logger.LogMessage(
          "{0}: {1} -> {2} at " + Environment.NewLine + Environment.StackTrace,
          args.Property.Id,
          StringUtil.QuoteIfNeeded(
            !args.HasOld ? "<N/A>"
              : (!typeof(TValue).IsValueType && Equals(args.Old, default(TValue)))
                  ? "<NULL>"
                  : args.Old.ToString()
          ),
          StringUtil.QuoteIfNeeded(
            !args.HasNew ? "<N/A>"
              : (!typeof(TValue).IsValueType && Equals(args.New, default(TValue)))
                  ? "<NULL>"
                  : args.New.ToString()
          )
        )
      );
    }


    /// <include file='BaseProperty_.xdoc' path='members[@name="BaseProperty_:LogChanges_Typed(System.Object)"]/*'/>
    public static void LogChanges<TValue> ([NotNull] this IProperty<TValue> property, [NotNull] Lifetime lifetime, [NotNull] object logprefix)
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (logprefix == null)
        throw new ArgumentNullException("logprefix");
      #endregion

      // For a Type, its own name is used as the prefix. For any other object, the name of its
      // runtime type is used.
      LogChanges(property, lifetime, logprefix is Type ? ((Type) logprefix).Name : logprefix.GetType().Name);
    }


    /// <inheritdoc cref="BaseProperty{TType,TId}.MakeFlag(Lifetime, Func{TType, bool}, string)" />
    [NotNull]
    public static IProperty<bool> MakeFlag<TValue> ([NotNull] this IProperty<TValue> prop, [NotNull] Lifetime lifetime, [NotNull] Func<TValue, bool> FCondition, [NotNull] string sConditionName)
    {
      if (prop == null)
        throw new ArgumentNullException("prop");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FCondition == null)
        throw new ArgumentNullException("FCondition");
      // An empty condition name is rejected along with null, because it would leave the flag's ID
      // ending in a bare dot.
      if (string.IsNullOrEmpty(sConditionName)) throw new ArgumentNullException("sConditionName");

      // For example, a property with ID "Target" and condition name "NotNull" gives the ID
      // "Target.NotNull".
      var propTarget = new Property<bool>(prop.Id.Id + "." + sConditionName);
      prop.FlowInto(lifetime, propTarget, FCondition);
      return propTarget;
    }


    /// <inheritdoc cref="BaseProperty{TType,TId}.MakeFlag_NotNull" />
    [NotNull]
    public static IProperty<bool> MakeFlag_NotNull<TValue> ([NotNull] this IProperty<TValue> prop, [NotNull] Lifetime lifetime)
    {
      if (prop == null)
        throw new ArgumentNullException("prop");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // This compares with default(TValue). For value types the flag is therefore false at zero or
      // false as well as at null.
      return prop.MakeFlag(lifetime, value => !Equals(value, default(TValue)), "NotNull");
    }


    [NotNull]
    public static IProperty<TTarget> OfType<TTarget>([NotNull] this IUntypedProperty propSource, Lifetime lifetime)
    {
      if (propSource == null) throw new ArgumentNullException("propSource");

      var propTarget = new Property<TTarget>(string.Format("{0}.OfType({1})", propSource.Id.Id, typeof(TTarget).Name));
      propSource.Change.Advise(delegate(object args)
      {
        var value = propSource.GetValue();
        // A value of the wrong type is turned into default(TTarget) with no logging, unlike Cast.
        var valueNew = value is TTarget ? (TTarget) value : default(TTarget);
        propTarget.SetValue(valueNew);
      }, lifetime);

      // The target is added to the lifetime only after the subscription has been set up.
      lifetime.Add(propTarget);
      return propTarget;
    }


    public static void ForEachValue<TValue>(
      [NotNull] this IProperty<TValue> property,
      [NotNull] Lifetime lifetime,
      [NotNull] Action<Lifetime, TValue> FHandler)
    {
      property.ForEachValue(lifetime, null, FHandler);
    }


    public static void ForEachValue<TValue>(
      [NotNull] this IProperty<TValue> property,
      [NotNull] Lifetime lifetime,
      [CanBeNull] Func<TValue, bool> FCondition,
      [NotNull] Action<Lifetime, TValue> FHandler)
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FHandler == null)
        throw new ArgumentNullException("FHandler");
      #endregion

      var sequence = new SequentialLifetimes(lifetime);
      property.Change.Advise(lifetime,
        (PropertyChangedEventArgs<TValue> args) => {
          // Changes that arrive after the outer lifetime has ended are ignored. Without this, the
          // sequence would be asked to advance after it has already been terminated.
          if (lifetime.IsTerminated)
            return;

          // The previous value's lifetime is ended on every change, before any filtering. A value
          // that fails the condition, or has no new value, still tears down what the previous
          // value started.
          sequence.TerminateCurrent();
          if (!args.HasNew)
            return;

          if (FCondition == null || FCondition(args.New))
            sequence.Next(lifetimeValue => FHandler(lifetimeValue, args.New));
        });
    }


    public static void DisposeEachValue<TValue>(
      [NotNull] this IProperty<TValue> property,
      [NotNull] Lifetime lifetime) where TValue : IDisposable
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      #endregion

      // Each non-null value is added to its own nested lifetime. That value is disposed when the
      // property moves on to another value or when the outer lifetime ends.
      property.ForEachValue(lifetime, value => value != null, (lifetimeValue, value) => lifetimeValue.Add(value));
    }


    public static void ForEachValue_NotNull<TValue>(
      [NotNull] this IProperty<TValue> property,
      [NotNull] Lifetime lifetime,
      [NotNull] Action<Lifetime, TValue> FHandler)
    {
      // Values equal to default(TValue) are skipped. For value types this means zero or false is
      // skipped too, not only null.
      property.ForEachValue(lifetime, value => !Equals(value, default(TValue)), FHandler);
    }


    /// <summary>
    /// Changes the property's value to the specified one during the <paramref name="lifetime"/>.
    /// When the lifetime terminates, restores the old property's value back. During this stage,
    /// the property becomes read-only, setting values to it will draw exceptions.
    /// </summary>
    /// <param name="property">The property to change.</param>
    /// <param name="lifetime">Time segment to bracket.</param>
    /// <param name="value">The new value applied to the property during the lifetime.</param>
    /// <param name="cookie"> Cookie</param>
    /// <exception cref="ArgumentNullException"></exception>
    public static void SetValue<TValue> (
      [NotNull] this IProperty<TValue> property,
      [NotNull] Lifetime lifetime,
      TValue value,
      object cookie = null)
    {
      // Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // The value is captured now, before the bracket runs, so the closing action puts back the
      // value that was in place when this call was made.
      var valueOuter = property.GetValue(cookie);

      // The opening action sets the new value. The closing action restores the captured value when
      // the lifetime terminates.
      lifetime.AddBracket (
        () => property.SetValue (value, cookie), 
        () => property.SetValue (valueOuter, cookie));

      // This validator is registered after the bracket, so the bracket's own set goes through, and
      // other writes are rejected for the rest of the lifetime.
      property.CreateReadonlyValidator (lifetime, new ReadonlyToken("Property locked by an active SetValue()-with-lifetime call."));
    }


    /// <summary>
    /// Executes the given action when the property has become <b>true</b>. The execution will last in the lifetime inside the action.
    /// </summary>
    /// <param name="property">The property to watch.</param>
    /// <param name="lifetime">Lifetime of subscription.</param>
    /// <param name="FHandler">The action to execute.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public static void WhenTrue (
      [NotNull] this IProperty<bool> property,
      [NotNull] Lifetime lifetime,
      [NotNull] Action<Lifetime> FHandler)
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FHandler == null)
        throw new ArgumentNullException("FHandler");
      #endregion

      var sequence = new SequentialLifetimes(lifetime);
      property.Change.Advise (lifetime,
        (PropertyChangedEventArgs<bool> args) => {
          // The previous handler's lifetime is ended on every change, so a true to true change
          // restarts the handler with a fresh lifetime.
          sequence.TerminateCurrent();
          if (args.HasNew && args.New)
            sequence.Next(FHandler);
        });
    }


    /// <summary>
    /// Executes the given action when the property has become <b>false</b>. The execution will last in the lifetime inside the action.
    /// </summary>
    /// <param name="property">The property to watch.</param>
    /// <param name="lifetime">Lifetime of subscription.</param>
    /// <param name="FHandler">The action to execute.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public static void WhenFalse (
      [NotNull] this IProperty<bool> property,
      [NotNull] Lifetime lifetime,
      [NotNull] Action<Lifetime> FHandler)
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FHandler == null)
        throw new ArgumentNullException("FHandler");
      #endregion

      var sequence = new SequentialLifetimes(lifetime);
      property.Change.Advise(lifetime,
        (PropertyChangedEventArgs<bool> args) => {
          // The previous handler's lifetime is ended on every change, so a false to false change
          // restarts the handler with a fresh lifetime.
          sequence.TerminateCurrent();
          if (args.HasNew && !args.New)
            sequence.Next(FHandler);
        });
    }


    /// <summary>
    /// Executes the given action each time the property is non-null, passing the lifetime and the property value to it.
    /// The previous lifetime will be terminated before executing the new.
    /// </summary>
    /// <typeparam name="T">Type of the underlying property.</typeparam>
    /// <param name="property">The property to monitor.</param>
    /// <param name="lifetime">Liftetime of the action subscription.</param>
    /// <param name="FHandler">The action called each time the value goes non-null.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public static void WhenNotNull<T> (
      [NotNull] this IProperty<T> property,
      [NotNull] Lifetime lifetime,
      [NotNull] Action<Lifetime, T> FHandler) where T : class
    {
      #region Preconditions
      if (property == null)
        throw new ArgumentNullException("property");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FHandler == null)
        throw new ArgumentNullException("FHandler");
      #endregion

      var sequence = new SequentialLifetimes(lifetime);
      property.Change.Advise(lifetime,
        (PropertyChangedEventArgs<T> args) => {
          // The current handler's lifetime ends on every change, including a change to null. A
          // handler therefore lives only while its particular non-null value is present.
          sequence.TerminateCurrent();
          if (args.HasNew && args.New != null)
            sequence.Next(lt => FHandler(lt, args.New));
        });
    }


    /// <summary>
    /// Observes the source property and creates a new copy of it. Each time the source
    /// is modified, the new one changes as well. The new property lifetime is bracketed
    /// with the input lifetime param. All the subsequent changes are effectively
    /// applied to it via <paramref name="FSelect"/>. To transfer the source value to
    /// the new one verbatim, use <see cref="FlowInto{TValue}"/> extension instead.
    /// </summary>
    /// <typeparam name="TSource">Value type of the source property.</typeparam>
    /// <typeparam name="TTarget">Value type of the target one.</typeparam>
    /// <param name="propSource">The property to observe.</param>
    /// <param name="lifetime">Lifetime bracketing the new property.</param>
    /// <param name="comment">ID of the new property is constructed from the source
    /// property ID and this param.</param>
    /// <param name="FSelect">Converter of the source values to the new property.</param>
    /// <returns>The property containing converted values.</returns>
    [NotNull]
    public static IProperty<TTarget> Select<TSource, TTarget> (
      [NotNull] this IProperty<TSource> propSource,
      [NotNull] Lifetime lifetime,
      [NotNull] string comment,
      [NotNull] Func<TSource, TTarget> FSelect)
    {
      #region Preconditions
      if (propSource == null)   throw new ArgumentNullException("propSource");
      if (comment == null)  throw new ArgumentNullException("comment");
      if (FSelect == null)  throw new ArgumentNullException("FSelect");
      if (lifetime == null)   throw new ArgumentNullException("lifetime");
      #endregion

      var propTarget = new Property<TTarget>(
        lifetime, string.Format("{0}.Select({1})", propSource.Id, comment));
      propSource.FlowInto(lifetime, propTarget, FSelect);
      return propTarget;
    }


    /// <summary>
    /// Observes the source property and creates a new copy of it. Each time the source
    /// is modified, the new one changes as well. The new property lifetime is bracketed
    /// with the input lifetime param. The new value is computed by means of <paramref name="FSelect"/> delegate.
    /// To transfer the source value to the new one verbatim, use <see cref="FlowInto{TValue}"/> extension instead.
    /// </summary>
    /// <typeparam name="TSource">Value type of the source property.</typeparam>
    /// <typeparam name="TTarget">Value type of the target one.</typeparam>
    /// <param name="propSource">The property to observe.</param>
    /// <param name="lifetime">Lifetime bracketing the new property.</param>
    /// <param name="comment">ID of the new property is constructed from the source
    /// property ID and this param.</param>
    /// <param name="FSelect">Converter of the source values to the new property.</param>
    /// <returns>The property containing converted values.</returns>
    [NotNull]
    public static IProperty<TTarget> Select<TSource, TTarget>(
      [NotNull] this IProperty<TSource> propSource,
      [NotNull] Lifetime lifetime,
        [NotNull] string comment,
        [NotNull] Func<Lifetime, TSource, TTarget> FSelect)
    {
      #region Preconditions
      if (propSource == null)
        throw new ArgumentNullException("propSource");
      if (comment == null)
        throw new ArgumentNullException("comment");
      if (FSelect == null)
        throw new ArgumentNullException("FSelect");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      #endregion

      var propTarget = new Property<TTarget>(lifetime, string.Format("{0}.Select({1})", propSource.Id, comment));

      // Each result is computed with a lifetime that ends on the next source change, so anything
      // FSelect ties to it lasts only as long as that value.
      propSource.ForEachValue(lifetime, (lifeValue, value) => propTarget.Value = FSelect(lifeValue, value));

      return propTarget;
    }

    #region Non-public

    [CanBeNull]
    public static Type TryGetPropertyType([NotNull] this Type type)
    {
      if (type == null)
        throw new ArgumentNullException("type");

      // For a class or struct, its interfaces are searched and the first IProperty<T> found
      // decides the result.
      if (!type.IsInterface)
        return type.GetInterfaces()
          .SelectNotNull(intf => TryGetPropertyType(intf))
          .FirstOrDefault();

      if (!type.IsGenericType)
        return null;

      if (type.IsGenericTypeDefinition)
        return null;

      if (type.GetGenericTypeDefinition() != typeof(IProperty<>))
        return null;

      if (type.GetGenericArguments().Length != 1)
        return null;

      // This is the T of IProperty<T>.
      return type.GetGenericArguments().Single();
    }


    /// <summary>
    /// <p>Adds an incoming event to the <paramref name="target"/>'s grouping queue to eventually obtain the last event with setting <paramref name="target"/>'s value.</p>
    /// <p><b>Note: </b><i>does not always apply the source's value to the target. E.g., each time the target is being modified, new incoming value gets ignored.</i></p>
    /// </summary>
    private static void FlowDeferredIntoCore<TValue> (
      [NotNull] this IProperty<TValue> source,
      [NotNull] Lifetime lifetime,
      [NotNull] Func<JetDispatcher> FGetDispatcher,
      [NotNull] IProperty<TValue> target)
    {
      #region Preconditions

      if (source == null)
        throw new ArgumentNullException("source");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (FGetDispatcher == null)
        throw new ArgumentNullException("FGetDispatcher");
      if (target == null)
        throw new ArgumentNullException("target");

      #endregion

      var isPending = false;

      source.Change.Advise(
        lifetime,
        delegate(PropertyChangedEventArgs<TValue> args) {
          // A change is skipped while a deferred write is still queued. The queued write reads the
          // source again when it runs, so that skipped value is not lost.
          if (isPending)
            return;
          if (!args.HasNew)
            return;

          // This flag is set before the dispatcher call is queued and cleared inside it. Changes
          // that arrive in between are dropped, because the queued call will pick up the latest
          // value anyway.
          isPending = true;
          FGetDispatcher().BeginInvoke(
            lifetime, "Property.FlowDeferredInto", delegate { isPending = false; target.SetValue(source.GetValue()); });
        }
      );
    }

    public static IUntypedProperty CreateUntypedProperty(
      [NotNull] Lifetime lifetime, 
      [NotNull] PropertyId id, 
      [CanBeNull] object value,
      bool? isNullValueAllowed,
      [NotNull] ILogger logger)
    {
      #region Preconditions
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (id == null) throw new ArgumentNullException("id");
      if (logger == null) throw new ArgumentNullException("logger");
      #endregion

      // The value type is taken from the single generic argument of the ID's runtime type.
      var genericTypeArguments = id.GetType().GetGenericArguments();
      if (genericTypeArguments.Length != 1) throw new InvalidOperationException(string.Format("Unexpected number of type arguments on the property ID instance."));

      var genericTypeArgument_Value = genericTypeArguments[0];
      
      var propIdGenericType = typeof (PropertyId<>).MakeGenericType(genericTypeArgument_Value);
      // The ID must be a PropertyId<T> for that same T, otherwise the property type would not
      // match the ID.
      if (!propIdGenericType.IsInstanceOfType(id)) throw new InvalidOperationException(string.Format("The property ID must be derived from “{0}” to be used in this method.", typeof(PropertyId<>).AssemblyQualifiedName));

      // A null value for a value type is replaced with that type's default value, because the
      // constructor's parameter cannot take null.
      if (value == null && genericTypeArgument_Value.IsValueType)
        value = genericTypeArgument_Value.GetDefaultValue();

      // A value whose type does not match is rejected here, so that invoking the constructor does
      // not fail in a less clear way.
      if (value != null && !genericTypeArgument_Value.IsInstanceOfType(value))
      {
        var exc = new InvalidOperationException (string.Format ("The property initial value {0} of type {1} is not coercible to property type {2}.", GeneralUtil.QuoteIfNeeded (value), value.GetType().Name, genericTypeArgument_Value.Name));
        throw exc;
      }

      var propGenericType = typeof (Property<>).MakeGenericType(genericTypeArgument_Value);
      // The constructor is looked up using the runtime type of the ID, so an ID type derived from
      // PropertyId<T> needs a matching constructor.
      var ci = propGenericType.GetConstructor(new [] {typeof(Lifetime), id.GetType(), genericTypeArgument_Value, typeof(bool?), typeof(ILogger)});
      if (ci == null) throw new InvalidOperationException(string.Format("Cannot get the property ctor."));

      var propObj = ci.Invoke(new object[] {lifetime, id, value, isNullValueAllowed, logger});
      var propUntyped = (IHaveUntypedProperty) propObj;
      return propUntyped.AsUntyped;
    }
    #endregion
  }
}
