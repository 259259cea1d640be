/*
 * Extension methods that subscribe to or change an IProperty without a lifetime, giving back an
 * IDisposable the caller holds instead. PushForEachValue keeps the handler's result for the
 * current value and swaps it on each change. PushValue sets a value and restores the earlier one
 * through a bracket. FlowInto binds two properties under EternalLifetime.Instance, and LogChanges
 * writes each change event to the logger.
 */
#region Using Directives

using System;
using JetBrains.Annotations;
using JetBrains.Util;

#endregion

namespace JetBrains.DataFlow
{
  public static class IPropertyEx_ObsoleteWithoutLifetime
  {
    /// <summary>
    /// Runs handler on each event that carries a new value and keeps its result in undo; an event
    /// with no new value stores Disposable.Empty instead.
    /// </summary>
    [NotNull]
    [Obsolete("Use ForEachValue overload with lifetime.")]
    public static IDisposable PushForEachValue<TValue>([NotNull] this IProperty<TValue> property, [NotNull] Func<TValue, IDisposable> handler)
    {
      if (property == null)
        throw new ArgumentNullException("property");
      if (handler == null)
        throw new ArgumentNullException("handler");

      var undo = new SingleDisposable();
      var advise = property.Change.Advise(args =>
      {
        // Clear is called before Put so the result for the previous value is not kept alongside
        // the new one.
        undo
          .Clear()
          .Put(args.HasNew ? handler(args.New) : Disposable.Empty);
      });
      return Disposable.CreateAction(() =>
      {
        // Unsubscribe before clearing so a change arriving during teardown cannot put a fresh
        // handler result into undo after it was emptied.
        advise.Dispose();
        undo.Clear();
      });
    }

    [NotNull]
    [Obsolete("Use SetValue overload with lifetime.")]
    public static IDisposable PushValue<TValue>([NotNull] this IProperty<TValue> property, TValue value, [CanBeNull] object cookie)
    {
      if (property == null)
        throw new ArgumentNullException("property");

      // Read the outer value before the push so the second bracket action can put it back; the
      // same cookie is passed to GetValue and both SetValue calls.
      var valueOuter = property.GetValue(cookie);
      return Disposable.CreateBracket(
        () => property.SetValue(value, cookie),
        () => property.SetValue(valueOuter, cookie));
    }

    [NotNull]
    [Obsolete("Use SetValue overload with lifetime.")]
    public static IDisposable PushValue<TValue>([NotNull] this IProperty<TValue> property, TValue value)
    {
      // Passes a null cookie through to GetValue and both SetValue calls.
      return property.PushValue(value, null);
    }

    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowInto<TValue>([NotNull] this IProperty<TValue> source, [NotNull] IProperty<TValue> target)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (target == null)
        throw new ArgumentNullException("target");
      // EternalLifetime.Instance gives the binding no lifetime end of its own, and FromSource
      // selects the source-to-target direction.
      return new PropertyBinding<TValue, TValue>(EternalLifetime.Instance, source, target, DataFlowDirection.FromSource);
    }

    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable FlowInto<TSource, TTarget>([NotNull] this IProperty<TSource> source, [NotNull] IProperty<TTarget> target, [NotNull] Func<TSource, TTarget> converter)
    {
      // Same binding, with converter mapping each TSource value to a TTarget, under an eternal
      // lifetime.
      return new PropertyBinding<TSource, TTarget>(EternalLifetime.Instance, source, target, converter);
    }

    [NotNull]
    [Obsolete("Use overload with lifetime.")]
    public static IDisposable LogChanges<TValue>([NotNull] this IProperty<TValue> property, [NotNull] string prefix)
    {
      if (property == null)
        throw new ArgumentNullException("property");
      if (prefix == null)
        throw new ArgumentNullException("prefix");

      // An empty prefix adds nothing, while "Foo" becomes "[Foo] ". A change from 1 to 2 on a
      // property whose Id is X then logs "[Foo] X: 1 -> 2.", apart from any quoting QuoteIfNeeded
      // adds.
      var sPrefixOrNothing = prefix.Length > 0 ? "[" + prefix + "] " : "";

      Action<PropertyChangedEventArgs<TValue>> handler = args =>
      {
        // Null values print "<NULL>" rather than calling ToString; a missing old or
        // new value prints "<N/A>". Non-null value types always print via ToString, so 0 shows as "0".
        Logger.LogMessage("{0}{1}: {2} -> {3}.",
          sPrefixOrNothing,
          args.Property.Id,
          StringUtil.QuoteIfNeeded(args.HasOld ? ((object) args.Old != null ? ((object) args.Old).ToString() : "<NULL>") : "<N/A>"),
          StringUtil.QuoteIfNeeded(args.HasNew ? ((object) args.New != null ? ((object) args.New).ToString() : "<NULL>") : "<N/A>"));
      };
      return property.Change.Advise(handler);
    }

    [Obsolete("Use overload with lifetime.")]
    [NotNull]
    public static IDisposable LogChanges<TValue>([NotNull] this IProperty<TValue> property, [NotNull] object logprefix)
    {
      if (property == null)
        throw new ArgumentNullException("property");
      if (logprefix == null)
        throw new ArgumentNullException("logprefix");
      // A Type argument uses its own name, so typeof(Foo) gives "Foo". Any other object uses the
      // name of its runtime type, so a string instance gives "String".
      return property.LogChanges(logprefix is Type ? ((Type)logprefix).Name : logprefix.GetType().Name);
    }
  }
}
