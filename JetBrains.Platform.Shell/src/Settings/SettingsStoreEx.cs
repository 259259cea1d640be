using System;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Store;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Linq.Expressions;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Util;
using JetBrains.Threading;
using JetBrains.DataFlow;
using JetBrains.Application.src.Settings;
using JetBrains.Application.Settings.Storage;

namespace JetBrains.Application.Settings {
  /// <summary>Convenience extension methods.
  /// </summary>
  public static class SettingsStoreEx {
    /// <summary>Gets the setting value specified by an entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    public static TEntryValue GetValue<TKeyClass, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      // The cast fails if the stored object is not a TEntryValue.
      return (TEntryValue)thіs.GetValue(thіs.Schema.GetScalarEntry(lambdaexpression), keyIndices);
    }

    /// <summary>Gets the setting value specified by an entry expression, dynamically binding to the latest context.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static TEntryValue GetValue<TKeyClass, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      // The context is produced under a lifetime that ends when Using returns. It is valid only
      // for this one read and is rebuilt on each call.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.GetValue(FContext(lifetime, thіs.DataContexts), lambdaexpression, keyIndices));
    }

    /// <summary>Gets the setting value specified by an entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static TEntryValue GetValue<TKeyClass, TEntryValue>(this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (context == null) { throw new ArgumentNullException("context"); }
      return (TEntryValue)thіs.GetValue(context, thіs.Schema.GetScalarEntry(lambdaexpression), keyIndices);
    }

    /// <summary>Gets the setting value specified by an entry expression.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="entry">The settings scalar entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static object GetValue([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      // The context is bound anew on every call, so each read reflects whatever the context
      // currently resolves to.
      try {
        return thіs.BindToContext(context).GetValue(entry, keyIndices);
      } catch (Exception ex) {
        JetBrains.Util.Logger.LogException(ex);
      }
      // Reached only after the bound read threw. The exception is logged and swallowed, so callers
      // get the entry's default value instead of a failure, and cannot tell a stored default from
      // a failed read.
      return entry.GetDefaultValueInEntryMemberType();
    }

    /// <summary>Sets the setting value for an entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    public static void SetValue<TKeyClass, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, [NotNull] TEntryValue value, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      // Null is refused as a value. Use ResetValue to remove a local definition.
      if (value == null) { throw new ArgumentNullException("value"); }
      thіs.SetValue(thіs.Schema.GetScalarEntry(lambdaexpression), value, keyIndices);
    }

    /// <summary>Sets the setting value for an entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetValue<TKeyClass, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, [NotNull] TEntryValue value, IDictionary<SettingsKey, object> keyIndices = null)
    {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      // The context exists only for the duration of this write. Its lifetime ends as Using
      // returns.
      JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.SetValue(FContext(lifetime, thіs.DataContexts), lambdaexpression, value, keyIndices));
    }

    /// <summary>Sets the setting value for an entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetValue<TKeyClass, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, [NotNull] TEntryValue value, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      thіs.SetValue(context, thіs.Schema.GetScalarEntry(lambdaexpression), value, keyIndices);
    }

    /// <summary>Sets the setting value for an entry expression.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="entry">The settings scalar entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetValue([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsScalarEntry entry, [NotNull] object value, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      thіs.BindToContext(context).SetValue(entry, value, keyIndices);
    }

    /// <summary>Resets the setting value specified by the entry expression by removing any local definitions.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    public static void ResetValue<TKeyClass, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, TEntryValue>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      thіs.ResetValue(thіs.Schema.GetScalarEntry(lambdaexpression), keyIndices);
    }

    /// <summary>Resets the setting value specified by the entry expression by removing any local definitions.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void ResetValue<TKeyClass>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, object>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      thіs.ResetValue(context, thіs.Schema.GetScalarEntry(lambdaexpression), keyIndices);
    }

    /// <summary>Resets the setting value specified by the entry expression by removing any local definitions.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void ResetValue<TKeyClass>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, object>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      // The context and the scalar entry are resolved inside the lifetime, and the reset runs
      // before the lifetime ends.
      JetBrains.DataFlow.Lifetimes.Using(
        lifetime => thіs.ResetValue(FContext(lifetime, thіs.DataContexts), thіs.Schema.GetScalarEntry(lambdaexpression), keyIndices));
    }

    /// <summary>Resets the setting value specified by the entry expression by removing any local definitions.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="source">The scalar entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void ResetValue([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsScalarEntry source, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (source == null) { throw new ArgumentNullException("source"); }
      thіs.BindToContext(context).ResetValue(source, keyIndices);
    }

    /// <summary>Gets the settings key instance for a particular settings key with indices.</summary>
    /// <typeparam name="TSettingsKeyClass">The type class of the settings key.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="settingsOptimization">The settings optimization.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The key object instance.</returns>
    [NotNull]
    public static TSettingsKeyClass GetKey<TSettingsKeyClass>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] ISettingsOptimization settingsOptimization, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      // The schema maps the CLR class to its key descriptor. A class that is not a registered key
      // fails here.
      @SettingsKey settingsKey = thіs.Schema.GetKey<TSettingsKeyClass>();
      var keyValue = thіs.GetKey(settingsKey, keyIndices, settingsOptimization);
      // A null result means no instance exists for these indices. It is turned into an exception,
      // so the method never returns null.
      if (keyValue == null) {
        throw new InvalidOperationException("This indexed key instance does not exist.");
      }
      return (TSettingsKeyClass)keyValue;
    }

    /// <summary>Sets the settings key instance for a particular settings key with indices.</summary>
    /// <typeparam name="TSettingsKeyClass">The type class of the settings key.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="settingsKeyValue">The key object instance.</param>
    /// <param name="settingsOptimization">The settings optimization.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The key object instance.</returns>
    public static void SetKey<TSettingsKeyClass>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] TSettingsKeyClass settingsKeyValue, [NotNull] ISettingsOptimization settingsOptimization, IDictionary<SettingsKey, object> keyIndices = null) where TSettingsKeyClass : class {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (settingsKeyValue == null) { throw new ArgumentNullException("settingsKeyValue"); }
      @SettingsKey settingsKey = thіs.Schema.GetKey<TSettingsKeyClass>();
      thіs.SetKey(settingsKey, settingsKeyValue, keyIndices, settingsOptimization);
    }

    /// <summary>Gets the settings key instance for a particular settings key with indices.</summary>
    /// <typeparam name="TSettingsKeyClass">The type class of the settings key.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FDataContext">Returns the data context in which to perform the operation.</param>
    /// <param name="settingsOptimization">The settings optimization.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The key object instance.</returns>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    [NotNull]
    public static TSettingsKeyClass GetKey<TSettingsKeyClass>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FDataContext, [NotNull] ISettingsOptimization settingsOptimization, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FDataContext == null) { throw new ArgumentNullException("FDataContext"); }
      // The lifetime ends when Using returns, so a context produced by FDataContext must not be
      // kept beyond this call.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.GetKey<TSettingsKeyClass>(FDataContext(lifetime, thіs.DataContexts), settingsOptimization, keyIndices));
    }

    /// <summary>Gets the settings key instance for a particular settings key with indices.</summary>
    /// <typeparam name="TSettingsKeyClass">The type class of the settings key.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="settingsOptimization">The settings optimization.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The key object instance.</returns>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    [NotNull]
    public static TSettingsKeyClass GetKey<TSettingsKeyClass>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] ISettingsOptimization settingsOptimization, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      // Unlike the generic context-bound overload, a null key instance is not turned into an
      // exception here. The cast yields null for reference types.
      @SettingsKey settingsKey = thіs.Schema.GetKey(typeof(TSettingsKeyClass));
      return (TSettingsKeyClass)thіs.BindToContext(context).GetKey(settingsKey, keyIndices, settingsOptimization);
    }

    /// <summary>Binds this settings store to the latest data context. The context is automatically updated when new data contexts are created.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the context in which to perform the operation.</param>
    /// <param name="isForWriting">Hint to bind the resulting store for writing.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    [NotNull]
    public static IContextBoundSettingsStore BindToContext([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, bool isForWriting = true) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      // The context is produced under a lifetime that terminates as soon as the bound store is
      // returned.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.BindToContext(FContext(lifetime, thіs.DataContexts)));
    }

    /// <summary>Binds this settings store to both a narrow and a wide context, a read and a write custom context respectively. Changes are made to the narrow context.
    /// <para>For use when you want to potentially create a new narrow context (specific to current settings), but only read from the
    /// wide context. The actual values will be bound to the wide context as a result.</para>
    /// <para>If the narrow context is not defined, the effect is the same as a simple context binding.</para></summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContextNarrow">Returns the narrow context to which to bind writes.</param>
    /// <param name="FContextWide">Returns the wide context to which to bind.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    [NotNull]
    public static IContextBoundSettingsStore BindToContexts([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContextNarrow, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContextWide) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContextNarrow == null) { throw new ArgumentNullException("FContextNarrow"); }
      if (FContextWide == null) { throw new ArgumentNullException("FContextWide"); }
      // Both contexts are produced under the same short lifetime. The narrow context receives
      // writes and the wide one is read.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.BindToContexts(FContextNarrow(lifetime, thіs.DataContexts), FContextWide(lifetime, thіs.DataContexts)));
    }
    
    /// <summary>Gets the setting value specified by an indexed entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [CanBeNull]
    public static TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      var value = thіs.GetIndexedValue(thіs.Schema.GetIndexedEntry(lambdaexpression), entryIndex, keyIndices);
      // A missing indexed value comes back as null and is mapped to default(TEntryValue). For a
      // value type this is indistinguishable from a stored default, such as 0 or false.
      if (value == null) {
        return (default(TEntryValue));
      }
      // A stored value of another type fails this cast with InvalidCastException.
      return (TEntryValue)value;
    }

    /// <summary>Gets the setting value specified by an indexed entry expression, dynamically binding to the latest context.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [CanBeNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      // The context lives only for this read.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.GetIndexedValue(FContext(lifetime, thіs.DataContexts), lambdaexpression, entryIndex, keyIndices));
    }

    /// <summary>Gets the setting value specified by an indexed entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [CanBeNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static TEntryValue GetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      return thіs.BindToContext(context).GetIndexedValue(lambdaexpression, entryIndex, keyIndices);
    }

    /// <summary>Gets the setting value specified by an indexed entry expression.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="entry">The settings entry descriptor.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value.</returns>
    [CanBeNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static object GetIndexedValue([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsIndexedEntry entry, [NotNull] object entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      return thіs.BindToContext(context).GetIndexedValue(entry, entryIndex, keyIndices);
    }

    /// <summary>Sets the setting value specified by an indexed entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    public static void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, [NotNull] TEntryValue value, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      // The underlying store takes keyIndices before the value, unlike this method's parameter
      // order.
      thіs.SetIndexedValue(thіs.Schema.GetIndexedEntry(lambdaexpression), entryIndex, keyIndices, value);
    }

    /// <summary>Sets the setting value specified by an indexed entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, [NotNull] TEntryValue value, IDictionary<SettingsKey, object> keyIndices = null)
    {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      // The context lives only for this write.
      JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.SetIndexedValue(FContext(lifetime, thіs.DataContexts), lambdaexpression, entryIndex, value, keyIndices));
    }

    /// <summary>Sets the setting value specified by an indexed entry expression.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, [NotNull] TEntryValue value, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      thіs.BindToContext(context).SetIndexedValue(lambdaexpression, entryIndex, value, keyIndices);
    }

    /// <summary>Sets the setting value specified by an indexed entry expression.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="entry">The settings entry descriptor.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="value">The value.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetIndexedValue([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsIndexedEntry entry, [NotNull] object entryIndex, [NotNull] object value, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      if (value == null) { throw new ArgumentNullException("value"); }
      // The underlying store takes keyIndices before the value, unlike this method's parameter
      // order.
      thіs.BindToContext(context).SetIndexedValue(entry, entryIndex, keyIndices, value);
    }

    /// <summary>Resets the setting value specified by the indexed entry expression by removing any local definitions.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    public static void RemoveIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      thіs.RemoveIndexedValue(thіs.Schema.GetIndexedEntry(lambdaexpression), entryIndex, keyIndices);
    }

    /// <summary>Resets the setting value specified by the indexed entry expression by removing any local definitions.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void RemoveIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      // The context lives only for this removal.
      JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.RemoveIndexedValue(FContext(lifetime, thіs.DataContexts), lambdaexpression, entryIndex, keyIndices));
    }

    /// <summary>Resets the setting value specified by the indexed entry expression by removing any local definitions.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void RemoveIndexedValue<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] TEntryIndex entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      thіs.BindToContext(context).RemoveIndexedValue(lambdaexpression, entryIndex, keyIndices);
    }

    /// <summary>Resets the setting value specified by the indexed entry expression by removing any local definitions.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="entry">The settings entry descriptor.</param>
    /// <param name="entryIndex">The index of this entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void RemoveIndexedValue([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsIndexedEntry entry, [NotNull] object entryIndex, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (entryIndex == null) { throw new ArgumentNullException("entryIndex"); }
      thіs.BindToContext(context).RemoveIndexedValue(entry, entryIndex, keyIndices);
    }

    /// <summary>Enumerates all existing indices of the specified indexed entry with the specified parent keys in the given context.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns></returns>
    [NotNull]
    public static IEnumerable<TEntryIndex> EnumEntryIndices<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      // OfType drops nulls and indices not of type TEntryIndex, so the result never contains null.
      return thіs.EnumEntryIndices(thіs.Schema.GetIndexedEntry(lambdaexpression), keyIndices).OfType<TEntryIndex>().WhereNotNull();
    }

    /// <summary>Enumerates all existing indices of the specified indexed entry in the given context.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns></returns>
    [NotNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<TEntryIndex> EnumEntryIndices<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      // The enumeration is returned after the context's lifetime has ended. Any laziness in the
      // underlying enumeration runs after that point.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.EnumEntryIndices(FContext(lifetime, thіs.DataContexts), lambdaexpression, keyIndices));
    }

    /// <summary>Enumerates all existing indices of the specified indexed entry in the given context.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="lambdaexpression">Lamba expression that specifies the settings entry.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns></returns>
    [NotNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<TEntryIndex> EnumEntryIndices<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      return thіs.BindToContext(context).EnumEntryIndices(lambdaexpression, keyIndices);
    }

    /// <summary>Enumerates all existing indices of the specified indexed entry in the given context.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="entry">The settings entry descriptor.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns></returns>
    [NotNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<object> EnumEntryIndices([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      return thіs.BindToContext(context).EnumEntryIndices(entry, keyIndices);
    }

    /// <summary>Enumerates all indices for the specified key.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TKeyIndex">The key index.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <returns></returns>
    [NotNull]
    public static IEnumerable<TKeyIndex> EnumKeyIndices<TKeyClass, TKeyIndex>([NotNull] this IContextBoundSettingsStore thіs, IDictionary<SettingsKey, object> parentKeyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      var settingsKey = thіs.Schema.GetIndexedKey<TKeyClass>();
      // Fails before touching the store if the requested index type cannot hold the key's index
      // type. For example, asking for string indices of a key indexed by int throws here.
      if (!typeof(TKeyIndex).IsAssignableFrom(settingsKey.IndexClrType.Bind())) {
        var ex = new ArgumentOutOfRangeException(
          String.Format(
            "Cannot enumerate indices of settings key class {0} as {1} objects because they are of type {2}.", typeof(TKeyClass).Name, typeof(TKeyIndex).Name, settingsKey.IndexClrType.LocalName), innerException: null);
        throw ex;
      }
      // OfType drops nulls and any index not of the requested type, so the result never contains
      // null.
      return thіs.EnumIndexedKey(settingsKey, parentKeyIndices).OfType<TKeyIndex>().WhereNotNull();
    }

    /// <summary>Enumerates all indices for the specified key.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TKeyIndex">The key index.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="FContext">Returns the live context in which to perform the operation.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <returns></returns>
    [NotNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<TKeyIndex> EnumKeyIndices<TKeyClass, TKeyIndex>([NotNull] this ISettingsStore thіs, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FContext, IDictionary<SettingsKey, object> parentKeyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (FContext == null) { throw new ArgumentNullException("FContext"); }
      // The enumeration is returned after the context's lifetime has ended, and it is evaluated
      // lazily by callers.
      return JetBrains.DataFlow.Lifetimes.Using(lifetime => thіs.EnumKeyIndices<TKeyClass, TKeyIndex>(FContext(lifetime, thіs.DataContexts), parentKeyIndices));
    }

    /// <summary>Enumerates all indices for the specified key.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TKeyIndex">The key index.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <returns></returns>
    [NotNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<TKeyIndex> EnumKeyIndices<TKeyClass, TKeyIndex>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, IDictionary<SettingsKey, object> parentKeyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (context == null) { throw new ArgumentNullException("context"); }
      return thіs.BindToContext(context).EnumKeyIndices<TKeyClass, TKeyIndex>(parentKeyIndices);
    }

    /// <summary>Enumerates all indices for the specified key.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="context">The context.</param>
    /// <param name="settkey">The indexed key descriptor.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <returns></returns>
    [NotNull]
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<object> EnumKeyIndices(this ISettingsStore thіs, [NotNull] JetBrains.Application.DataContext.IDataContext context, [NotNull] SettingsIndexedKey settkey, IDictionary<SettingsKey, object> parentKeyIndices = null) {
      if (context == null) { throw new ArgumentNullException("context"); }
      if (settkey == null) { throw new ArgumentNullException("settkey"); }
      // An IndexClrType of null marks a key that is not indexed, and enumerating its indices is
      // rejected.
      if (settkey.IndexClrType == null) {
        throw new ArgumentException(String.Format("Cannot enumerate indices for the settings key {0} because it's not an indexed key.", settkey.LocalName));
      }
      return thіs.BindToContext(context).EnumIndexedKey(settkey, parentKeyIndices);
    }

    /// <summary>Enumerates all existing indexed keys with the specified indices of the given key class, in the given context.</summary>
    /// <typeparam name="TKeyIndex">The key index type.</typeparam>
    /// <typeparam name="TKeyClass">The type class of the settings key.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <param name="settingsOptimization">The settings optimization.</param>
    /// <returns>The enumeration of indices and keys.</returns>
    [NotNull]
    public static IEnumerable<Pair<TKeyIndex, TKeyClass>> EnumIndexedKeys<TKeyIndex, TKeyClass>([NotNull] this IContextBoundSettingsStore thіs, IDictionary<SettingsKey, object> parentKeyIndices, [NotNull] ISettingsOptimization settingsOptimization) {
      // The schema lookup happens eagerly, while the enumeration itself is deferred.
      var settingsKey = thіs.Schema.GetIndexedKey<TKeyClass>();
      return thіs.EnumIndexedKeys<TKeyIndex, TKeyClass>(settingsKey, parentKeyIndices, settingsOptimization);
    }

    /// <summary>Enumerates all existing indexed keys with the specified indices of the given key class, in the given context.</summary>
    /// <typeparam name="TKeyIndex">The key index type.</typeparam>
    /// <typeparam name="TKeyClass">The type class of the settings key.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="settingsKey">The indexed key descriptor.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <param name="settingsOptimization">The settings optimization.</param>
    /// <returns>The enumeration of indices and keys.</returns>
    [NotNull]
    public static IEnumerable<Pair<TKeyIndex, TKeyClass>> EnumIndexedKeys<TKeyIndex, TKeyClass>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] SettingsIndexedKey settingsKey, IDictionary<SettingsKey, object> parentKeyIndices, [NotNull] ISettingsOptimization settingsOptimization) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (settingsKey == null) { throw new ArgumentNullException("settingsKey"); }
      // An IndexClrType of null marks a key that is not indexed, and enumerating its indices is
      // rejected.
      if (settingsKey.IndexClrType == null) {
        throw new ArgumentException(String.Format("Cannot enumerate indices for the settings key {0} because it's not an indexed key.", settingsKey.LocalName));
      }
      // The caller's parent indices are copied so that writing this key's index below never
      // changes the caller's dictionary.
      var keyIndexer = parentKeyIndices != null ? new Dictionary<SettingsKey, object>(parentKeyIndices) : new Dictionary<SettingsKey, object>();
      // Enumeration is lazy, because this is an iterator. Argument checks above run only when
      // enumeration starts, not when the method is called.
      foreach (var index in thіs.EnumKeyIndices<TKeyClass, TKeyIndex>(parentKeyIndices)) {
        // The same dictionary is reused for every index, and this line overwrites the previous
        // one. A pair may be yielded before the next index replaces the value, so consumers must
        // not keep or rely on keyIndexer.
        keyIndexer[settingsKey] = index;
        var keyValue = thіs.GetKey(settingsKey, keyIndexer, settingsOptimization);
        // An index can be listed whose key instance no longer resolves. Such indices are skipped
        // rather than yielded with a null key.
        if (keyValue != null) {
          var keyInstance = (TKeyClass)keyValue;
          yield return Pair.Of(index, keyInstance);
        }
      }
    }

    /// <summary>Creates and returns the indexed entry access object.</summary>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="entry">The indexed entry descriptor.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <param name="logger">The logger.</param>
    /// <returns></returns>
    public static object CreateIndexedEntryAccess([NotNull] this IContextBoundSettingsStore thіs, [NotNull] SettingsIndexedEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] ILogger logger) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (logger == null) { throw new ArgumentNullException("logger"); }
      // Expects exactly one public constructor on the closed IndexedEntry type. Single throws if
      // there are none or several.
      var constructor = (typeof(IndexedEntry<,>).MakeGenericType(entry.IndexClrType.Bind(), entry.IndexedValueClrType.Bind())).GetConstructors().Single();
      // Arguments must match that constructor's parameter order: store, entry, key indices,
      // logger.
      return constructor.Invoke(new object[] { thіs, entry, keyIndices, logger });
    }

    /// <summary>Gets a transient context-bound settings store with a temporary overlay mount-point, which can be modified without affecting the settings store it derives from.</summary>
    /// <param name="settingsStore">The settings store to get the overlay for.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="dataContext">The context this store will be bound to.</param>
    /// <returns>The overlay settings store.</returns>
    [NotNull]
    [Obsolete("Does not work anymore. Use a transaction.")]
    public static ContextBoundSettingsStore BoundToContextForTemporaryChanges([NotNull] this ISettingsStore settingsStore, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] JetBrains.Application.DataContext.IDataContext dataContext) {
      if (settingsStore == null) { throw new ArgumentNullException("settingsStore"); }
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (dataContext == null) { throw new ArgumentNullException("dataContext"); }
      // Only the mount points applicable to this context are kept; the overlay is stacked on top
      // of them.
      var dict = settingsStore.MountPoints.FilterMountsByContext(dataContext);
      // The overlay is the only writable layer added. Its priority class places temporary writes
      // above the others, and its storage is created under the given lifetime, so it is dropped
      // with that lifetime.
      var overlay = new SettingsStorageMountPoint(SettingsStorageFactory.CreateStorage(lifetime, "temp", Logger.Interface), SettingsStorageMountPoint.MountPath.Default, MountPointFlags.IsWritable, SettingsStorageMountPointPriorityClasses.TemporaryOverrideWriteOperations, IsAvailable.Always);
      var storage = new SettingsStorageOnMountPoints("ContextForTemporaryChanges", new ContextBoundSettingsStoreTransient.ContextBoundMountsInfoTransient(dict.Concat(overlay)), Logger.Interface);
      // The returned store is tied to the lifetime, so changes written through it are discarded
      // when the lifetime ends.
      return new ContextBoundSettingsStore(lifetime, storage, settingsStore);
    }

    /// <summary>Gets an enumeration of the content of an indexed settings entry.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="settingsStore">The settings store to obtain the entry from.</param>
    /// <param name="context">The context to obtain the entry from.</param>
    /// <param name="lambdaexpression">The lambda or indexed entry expression descriptor.</param>
    /// <param name="keyIndices">The key indices.</param>
    /// <returns>An enumeration of index/value pairs.</returns>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static IEnumerable<Pair<TEntryIndex, TEntryValue>> EnumerateIndexedEntry<TKeyClass, TEntryIndex, TEntryValue>(this ISettingsStore settingsStore, Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> context, 
      Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null)
    {
      // Binding goes through the obsolete function-based overload, so the context is resolved once
      // here and not re-resolved per enumeration step.
      var contextBound = settingsStore.BindToContext(context);
      return ContextBoundSettingStoreEx.EnumerateIndexedEntry(contextBound, lambdaexpression, keyIndices);
    }
    /// <summary>Sets the values of an indexed entry in a context.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="settingsStore">The settings store to update.</param>
    /// <param name="context">The context to update in.</param>
    /// <param name="lambdaexpression">The lambda or indexed entry expression descriptor.</param>
    /// <param name="newValues">The new values index/value pairs.</param>
    /// <param name="keyIndices">The key indices.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void SetIndexedValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore settingsStore, Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> context, 
      [NotNull] Expression<Func<TKeyClass, IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] IEnumerable<Pair<TEntryIndex, TEntryValue>> newValues, IDictionary<SettingsKey, object> keyIndices = null)
    {
      // The context is resolved once, and all new values are written to that single binding.
      var contextBound = settingsStore.BindToContext(context);
      ContextBoundSettingStoreEx.SetIndexedValues(contextBound, lambdaexpression, newValues, keyIndices);
    }

    /// <summary>Resets an existing indexed entry to a collection of indexed values 
    /// only for the current context layer, removing any values that exist 
    /// only in the current context, but not in the broader context, if any.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="settingsStore">The settings store to update.</param>
    /// <param name="context">The context to update in.</param>
    /// <param name="lambdaexpression">The lambda or indexed entry expression descriptor.</param>
    /// <param name="keyIndices">The key indices.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void ResetIndexedValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore settingsStore, Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> context, 
      [NotNull] Expression<Func<TKeyClass, Store.IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null)
    {
      // The context is resolved once for the whole reset.
      var contextBound = settingsStore.BindToContext(context);
      ContextBoundSettingStoreEx.ResetIndexedValues(contextBound, lambdaexpression, keyIndices);
    }

    /// <summary>Adds a collection of indexed values to an existing indexed entry,
    /// and automatically creates the indexed entry if it doesn't exist.
    /// Unless changed in the narrower context, these values will be visible
    /// in the broader context as a combination of all values with the same
    /// index. This applies to the getter methods as well as the 
    /// EnumIndexedEntry method.</summary>
    /// <typeparam name="TKeyClass">The key type.</typeparam>
    /// <typeparam name="TEntryIndex">The entry index type.</typeparam>
    /// <typeparam name="TEntryValue">The entry value type.</typeparam>
    /// <param name="settingsStore">The settings store to update.</param>
    /// <param name="context">The context to update in.</param>
    /// <param name="lambdaexpression">The lambda or indexed entry expression descriptor.</param>
    /// <param name="newValues">The new values index/value pairs.</param>
    /// <param name="keyIndices">The key indices.</param>
    [Obsolete("Use BindToContextLive or BindToContextTransient.")]
    public static void AppendIndexedValues<TKeyClass, TEntryIndex, TEntryValue>([NotNull] this ISettingsStore settingsStore, Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> context,
      [NotNull] Expression<Func<TKeyClass, Store.IIndexedEntry<TEntryIndex, TEntryValue>>> lambdaexpression, [NotNull] IEnumerable<Pair<TEntryIndex, TEntryValue>> newValues, IDictionary<SettingsKey, object> keyIndices = null) {
      // The context is resolved once for the whole append.
      var contextBound = settingsStore.BindToContext(context);
      ContextBoundSettingStoreEx.AppendIndexedValues(contextBound, lambdaexpression, newValues, keyIndices);
    }

    /// <summary>Gets a property which demonstrates and implicitly binds to the setting
    /// specified by the settings entry expression.
    /// 
    /// The contextual binding will happen by advising and handling the DataContexts.NewContexts
    /// event. The property is read-only.</summary>
    /// <typeparam name="TKeyClass">The settings key class.</typeparam>
    /// <typeparam name="TEntryMemberType">The type of the class or struct member declared in the settings entry class which corresponds to this scalar entry.</typeparam>
    /// <param name="thіs">The context-bound attached property source.</param>
    /// <param name="lambdaexpression">The lambda or scalar entry expression descriptor.</param>
    /// <returns>The value property.</returns>
    [NotNull]
    [Obsolete("Use IContextBoundSettingsStoreLive::GetValueProperty.")]
    public static JetBrains.DataFlow.IProperty<TEntryMemberType> GetValuePropertyTmp<TKeyClass, TEntryMemberType>([NotNull] this IContextBoundSettingsStoreLive thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression) {
      // The expression is resolved to a schema entry eagerly, so an invalid expression fails here
      // rather than when the property is used.
      var source = thіs.Schema.GetScalarEntry(lambdaexpression);
      return thіs.GetValueProperty<TEntryMemberType>(lifetime, source);
    }

    /// <summary>Sets an expression binding.</summary>
    /// <typeparam name="TKeyClass">The type class of the settings key.</typeparam>
    /// <typeparam name="TEntryMemberType">The type of class or struct member declared in the settings entry type for this setting.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="lambdaexpression">The lambda or scalar entry expression descriptor.</param>
    /// <param name="propTarget">The property to bind to.</param>
    /// <param name="keyindices">The key indices.</param>
    public static void SetBinding<TKeyClass, TEntryMemberType>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression, [NotNull] JetBrains.DataFlow.IProperty<TEntryMemberType> propTarget, [CanBeNull] IDictionary<SettingsKey, object> keyindices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (propTarget == null) { throw new ArgumentNullException("propTarget"); }
      thіs.SetBinding(lifetime, thіs.Schema.GetScalarEntry(lambdaexpression), propTarget, keyindices);
    }

    /// <summary>Sets an expression binding.</summary>
    /// <typeparam name="TEntryMemberType">The type of class or struct member declared in the settings entry type for this setting.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="entry">The bindable scalar entry descriptor.</param>
    /// <param name="propTarget">The property to bind to.</param>
    /// <param name="keyindices">The key indices.</param>
    public static void SetBinding<TEntryMemberType>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] SettingsScalarEntry entry, [NotNull] JetBrains.DataFlow.IProperty<TEntryMemberType> propTarget, [CanBeNull] IDictionary<SettingsKey, object> keyindices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (propTarget == null) { throw new ArgumentNullException("propTarget"); }
      // Reads the store's current value into the property once, so the property starts in sync.
      // The cast fails if the stored value is not a TEntryMemberType.
      Action fSetter = () => propTarget.SetValue((TEntryMemberType)thіs.GetValue(entry, keyindices));
      fSetter();
      // After the initial read, only property changes flow back into the store. Later store
      // changes are not pushed into propTarget by this binding. The subscription ends with
      // lifetime.
      propTarget.Change.Advise_NoAcknowledgement(lifetime, args => thіs.SetValue(entry, args.New, keyindices));
    }
    
    /// <summary>Sets an expression binding.</summary>
    /// <typeparam name="TKeyClass">The type class of the settings key.</typeparam>
    /// <typeparam name="TEntryMemberType">The type of class or struct member declared in the settings entry type for this setting.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="lambdaexpression">The lambda or scalar entry expression descriptor.</param>
    /// <param name="taregtobj">The target object.</param>
    /// <param name="targetprop">The target property.</param>
    public static void SetBinding<TKeyClass, TEntryMemberType>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression, [NotNull] DependencyObject taregtobj, [NotNull] DependencyProperty targetprop) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      if (taregtobj == null) { throw new ArgumentNullException("taregtobj"); }
      if (targetprop == null) { throw new ArgumentNullException("targetprop"); }      
      thіs.SetBinding<TEntryMemberType>(lifetime, thіs.Schema.GetScalarEntry(lambdaexpression), taregtobj, targetprop);
    }
    
    /// <summary>Sets an expression binding.</summary>
    /// <typeparam name="TEntryMemberType">The type of class or struct member declared in the settings entry type for this setting.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="entry">The bindable scalar entry descriptor.</param>
    /// <param name="taregtobj">The target object.</param>
    /// <param name="targetprop">The target property.</param>
    public static void SetBinding<TEntryMemberType>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] SettingsScalarEntry entry, [NotNull] DependencyObject taregtobj, [NotNull] DependencyProperty targetprop) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      if (taregtobj == null) { throw new ArgumentNullException("taregtobj"); }
      if (targetprop == null) { throw new ArgumentNullException("targetprop"); }
      // The wrapper is created under the same lifetime, so the WPF property link and the store
      // binding end together.
      thіs.SetBinding(lifetime, entry, JetBrains.DataFlow.DependencyPropertyWrapper.Create<TEntryMemberType>(lifetime, taregtobj, targetprop, true));
    }

    /// <summary>Calls <see cref="IContextBoundSettingsStore.CreateIndexedKey"/>.</summary>
    /// <typeparam name="TKeyClass">The key class.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    public static void CreateIndexedKey<TKeyClass>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] System.Collections.Generic.IDictionary<SettingsKey, object> keyIndices) {
      // The schema lookup throws if TKeyClass is not registered as an indexed key.
      thіs.CreateIndexedKey(thіs.Schema.GetIndexedKey<TKeyClass>(), keyIndices);
    }

    /// <summary>Calls <see cref="IContextBoundSettingsStore.IsIndexedKeyDefined"/>.</summary>
    /// <typeparam name="TKeyClass">The key class.</typeparam>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    public static bool IsIndexedKeyDefined<TKeyClass>([NotNull] this IContextBoundSettingsStore thіs, [NotNull] System.Collections.Generic.IDictionary<SettingsKey, object> keyIndices) {
      // The schema lookup throws if TKeyClass is not registered as an indexed key.
      return thіs.IsIndexedKeyDefined(thіs.Schema.GetIndexedKey<TKeyClass>(), keyIndices);
    }

    /// <summary>Gets a writable property which demonstrates and implicitly binds to
    /// the setting specified by the settings entry expression. The contextual binding
    /// will happen by advising and handling the DataContexts.NewContexts event.</summary>
    /// <typeparam name="TKeyClass">The settings key class.</typeparam>
    /// <typeparam name="TEntryMemberType">The class or struct member type declared in the settings entry class which corresponds to this scalar entry.</typeparam>
    /// <param name="thіs">The context-bound attached property source.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="FDataContext">Returns the live context in which to perform the operation.</param>
    /// <param name="lambdaexpression">The lambda or scalar entry expression descriptor.</param>
    [NotNull]
    [Obsolete("Bind to context live and use GetValueProperty, which is also writable.")]
    public static JetBrains.DataFlow.IProperty<TEntryMemberType> GetValueLive<TKeyClass, TEntryMemberType>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FDataContext, [NotNull] Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression)
    {
      return thіs.GetValueLive<TEntryMemberType>(lifetime, FDataContext, thіs.Schema.GetScalarEntry(lambdaexpression));
    }

    /// <summary>Gets a writable property which demonstrates and implicitly binds to
    /// the setting specified by the settings entry. The contextual binding
    /// will happen by advising and handling the DataContexts.NewContexts event.</summary>
    /// <typeparam name="TEntryMemberType">The class or struct member type declared in the settings entry class which corresponds to this scalar entry.</typeparam>
    /// <param name="thіs">The context-bound attached property source.</param>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="FDataContext">Returns the live context in which to perform the operation.</param>
    /// <param name="entry">The settings entry descriptor.</param>
    [NotNull]
    [Obsolete("Bind to context live and use GetValueProperty, which is also writable.")]
    public static JetBrains.DataFlow.IProperty<TEntryMemberType> GetValueLive<TEntryMemberType>([NotNull] this ISettingsStore thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] Func<JetBrains.DataFlow.Lifetime, JetBrains.Application.DataContext.DataContexts, JetBrains.Application.DataContext.IDataContext> FDataContext, [NotNull] SettingsScalarEntry entry)
    {
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (FDataContext == null) { throw new ArgumentNullException("FDataContext"); }
      if (entry == null) { throw new ArgumentNullException("entry"); }
      // Threading is fetched before the type check, so the component lookup happens even if the
      // check then throws.
      var threading = PlatformObsoleteStatics.Instance.GetComponent<JetBrains.Threading.IThreading>();
      // Rejects a property type that cannot hold the entry's value type before any property or
      // subscription is created.
      if (!typeof(TEntryMemberType).IsAssignableFrom(entry.ValueClrType.Bind()))
      {
        var exception = new ArgumentException(String.Format("The property type {0} is not assignable from the settings entry type {1}.", typeof(TEntryMemberType).Name, entry.ValueClrType.Bind().Name));
        throw exception;
      }
      var reatoken = new JetBrains.DataFlow.StandardPreconditions.ReadonlyToken("GetValueLive");
      // The property is made read-only against anyone without reatoken. Only FSetter below can
      // change it, which is why it is passed the token.
      var property = new JetBrains.DataFlow.Property<TEntryMemberType>(lifetime, entry.Parent.LocalName + "/" + entry.LocalName).EnsureReadonly(reatoken);
      // Each refresh resolves the context afresh under its own short lifetime. This makes the
      // property follow the latest context rather than the one current when it was created.
      Action FSetter = () => property.SetValue((TEntryMemberType)JetBrains.DataFlow.Lifetimes.Using(lifeGet => thіs.GetValue(FDataContext(lifeGet, thіs.DataContexts), entry)), reatoken);
      Action FOnChange = () =>
      {
        // Normally the refresh is queued or run through the dispatcher, tied to lifetime. When
        // async behaviour is prohibited, it runs synchronously and must already be under the
        // reentrancy guard, which the assert checks.
        if (!threading.Dispatcher.IsAsyncBehaviorProhibited)
        {
          threading.ExecuteOrQueue(lifetime, "UpdateRetainedStateSettingValue", FSetter);
        }
        else
        {
          threading.ReentrancyGuard.AssertGuarded();
          FSetter();
        }
      };
      // The subscription is made before the first read, so a change arriving between the two is
      // not lost.
      thіs.AdviseChange(lifetime, entry, FOnChange);
      // The initial read fills the property so it is not empty before the first change arrives.
      FSetter();
      return property;
    }

    /// <summary>Gets a settings value property bound to the context of the supplied lifetime.</summary>
    /// <typeparam name="TKeyClass">The type class of settings key.</typeparam>
    /// <typeparam name="TEntryMemberType">The class or struct member type declared in the settings entry class which corresponds to this scalar entry.</typeparam>
    /// <param name="thіs">The settings store.</param>
    /// <param name="lifetime">The context.</param>
    /// <param name="lambdaexpression">The settings entry expression.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <returns>The value property.</returns>
    [NotNull]
    public static JetBrains.DataFlow.IProperty<TEntryMemberType> GetValueProperty<TKeyClass, TEntryMemberType>([NotNull] this IContextBoundSettingsStoreLive thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] Expression<Func<TKeyClass, TEntryMemberType>> lambdaexpression, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (lambdaexpression == null) { throw new ArgumentNullException("lambdaexpression"); }
      return thіs.GetValueProperty<TEntryMemberType>(lifetime, thіs.Schema.GetScalarEntry(lambdaexpression), keyIndices);
    }

    /// <summary>Advises for changes of a particular entry.</summary>
    /// <param name="thіs">The source of settings changed events.</param>
    /// <param name="lifetime">The advise lifetime.</param>
    /// <param name="entry">The entry to watch for changes for.</param>
    /// <param name="FOnChange">The handler to call when settings change.</param>
    // ReSharper disable RedundantNameQualifier
    public static void AdviseChange([NotNull] this ISettingsChangedEventSource thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] SettingsEntry entry, [NotNull] Action FOnChange) {
      thіs.Changed.Advise(lifetime, args =>
      {
        // Fires only when this exact entry is among the changed entries. Changes elsewhere in the
        // same key are ignored.
        if (args.ChangedEntries.Contains(entry)) { FOnChange(); }
      });
    }
    // ReSharper restore RedundantNameQualifier

    /// <summary>Advises for changes of a particular key.</summary>
    /// <param name="thіs">The source of settings changed events.</param>
    /// <param name="lifetime">The advise lifetime.</param>
    /// <param name="key">The key to watch for changes for.</param>
    /// <param name="FOnChange">The handler to call when settings change.</param>
    // ReSharper disable RedundantNameQualifier
    public static void AdviseChange([NotNull] this ISettingsChangedEventSource thіs, [NotNull] JetBrains.DataFlow.Lifetime lifetime, [NotNull] SettingsKey key, [NotNull] Action FOnChange) {
      thіs.Changed.Advise(lifetime, args =>
      {
        // Fires only when this key is listed among the changed keys.
        if (args.ChangedKeys.Contains(key)) { FOnChange(); }
      });
    }
    // ReSharper restore RedundantNameQualifier

    /// <summary>Copies the changes since the empty store state made in this store to a target store.
    /// </summary>
    /// <param name="thіs">The settings store. If the store settings store is configurable, the target store should probably configured in the same way.</param>
    /// <param name="target">The target store.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="keyRoot">The root key to copy. Null means the global root.</param>
    /// <param name="keyIndices">Indices for root key.</param>
    public static void CopyTo([NotNull] this IContextBoundSettingsStore thіs, [NotNull] IContextBoundSettingsStore target, [NotNull] ILogger logger, SettingsKey keyRoot = null, IDictionary<SettingsKey, object> keyIndices = null) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (target == null) { throw new ArgumentNullException("target"); }
      if (logger == null) { throw new ArgumentNullException("logger"); }
      // The snapshot holds what changed relative to the empty store state under keyRoot; a null
      // keyRoot means the global root.
      var changes = thіs.GetSnapshot(keyRoot, keyIndices);
      // One accumulator is shared across all roots. This is correct only because each CopyTo_Key
      // call removes the index it added before returning.
      var accumulatorKeyIndices = new Dictionary<SettingsKey, object>();
      foreach (var key in changes.RootKeys)
      {
        // Each root key is copied under its own try, so a failure in one root is logged and the
        // remaining roots are still copied.
        try
        {
          CopyTo_Key(thіs, key, accumulatorKeyIndices, target, logger);
        }
        catch (Exception ex)
        {
          logger.LogAlgorithmError(ex);
        }
      }
    }

    // ReSharper disable SuggestBaseTypeForParameter
    private static void CopyTo_Key([NotNull] IContextBoundSettingsStore thіs, [NotNull] SettingsStoreChangeArgs.SettingsKeyInstance keyinstance, [NotNull] Dictionary<SettingsKey, object> keyindices, [NotNull] IContextBoundSettingsStore target, [NotNull] ILogger logger) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (keyinstance == null) { throw new ArgumentNullException("keyinstance"); }
      if (keyindices == null) { throw new ArgumentNullException("keyindices"); }
      if (target == null) { throw new ArgumentNullException("target"); }
      if (logger == null) { throw new ArgumentNullException("logger"); }
      // Each indexed key level pushes its index into the shared accumulator before its entries and
      // children are copied. Nested keys therefore address the full chain of parent indices.
      if (keyinstance.IndexSerialized != null) {
        var keyindex = keyinstance.TryGetIndexValue();
        // If the serialized index cannot be turned back into a value, nothing is recorded for this
        // key. Its entries are then addressed without an index for this level.
        if (keyindex != null) { keyindices[keyinstance.SettingsKey] = keyindex; }
      }
      // A failure to mirror the key itself is logged, and the entries and children are still
      // copied.
      try {
        // Only a key whose own existence changed is mirrored. Creation or deletion of an indexed
        // key instance is copied before its entries, so the entries have an existing key to land
        // in.
        if (keyinstance.IsChangedItself) {
          // include index creation chamge
          var scalarowneerinstance = keyinstance.SettingsKey as SettingsIndexedKey;
          if (scalarowneerinstance != null) {
            // The target's key follows the source's current state. A key that exists in the source
            // is created in the target; otherwise it is deleted there.
            if (thіs.IsIndexedKeyDefined(scalarowneerinstance, keyindices)) {
              target.CreateIndexedKey(scalarowneerinstance, keyindices);
            } else {
              target.DeleteIndexedKey(scalarowneerinstance, keyindices);
            }
          }
        }
      } catch (Exception ex) {
        logger.LogAlgorithmError(ex);
      }
      // Each entry is copied under its own try, so one failing entry does not stop the rest of
      // this key.
      foreach (var keyentryinstance in keyinstance.Entries) {
        try {
          CopyTo_Key_Entry(thіs, keyentryinstance, keyindices, target, logger);
        } catch (Exception ex) {
          logger.LogAlgorithmError(ex);
        }
      }
      // Recursion goes depth-first through child keys, all sharing the same accumulator of
      // indices.
      foreach (var subkey in keyinstance.Children) {
        try {
          CopyTo_Key(thіs, subkey, keyindices, target, logger);
        } catch (Exception ex) {
          logger.LogAlgorithmError(ex);
        }
      }
      // Pops this key's index once its subtree is copied, so sibling and later root keys do not
      // inherit it. If no index was recorded, the removal does nothing.
      keyindices.Remove(keyinstance.SettingsKey);
    }

    private static void CopyTo_Key_Entry([NotNull] IContextBoundSettingsStore thіs, [NotNull] SettingsStoreChangeArgs.SettingsEntryInstance entryinstance, [NotNull] Dictionary<SettingsKey, object> keyindices, [NotNull] IContextBoundSettingsStore target, [NotNull] ILogger logger) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      if (entryinstance == null) { throw new ArgumentNullException("entryinstance"); }
      if (keyindices == null) { throw new ArgumentNullException("keyindices"); }
      if (target == null) { throw new ArgumentNullException("target"); }
      if (logger == null) { throw new ArgumentNullException("logger"); }
      // Entries listed only because something beneath them changed are skipped. Only entries
      // changed themselves are written.
      if (!entryinstance.IsChangedItself) { return; }
      if (entryinstance.SettingsEntry.IsIndexed) {
        var indexedentry = (SettingsIndexedEntry)entryinstance.SettingsEntry;
        var entryindex = entryinstance.TryGetIndexValue();
        // An index that cannot be restored from its serialized form is skipped silently.
        if (entryindex != null) {
          var entryvalue = thіs.GetIndexedValue(indexedentry, entryindex, keyindices);
          // A null value in the source means the indexed value no longer exists there, so the
          // removal is propagated to the target rather than written as null.
          if (entryvalue != null) {
            target.SetIndexedValue(indexedentry, entryindex, keyindices, entryvalue);
          } else {
            target.RemoveIndexedValue(indexedentry, entryindex, keyindices);
          }
        }
      } else {
        var scalarentry = (SettingsScalarEntry)entryinstance.SettingsEntry;
        // Scalar entries are always written with the source's current effective value, which may
        // equal the default.
        target.SetValue(scalarentry, thіs.GetValue(scalarentry, keyindices), keyindices);
      }
    }

    /// <summary>Enumerates all keys in a context at a provided indexed key.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="entry">The indexed entry.</param>
    /// <param name="keyIndices">The key indices.</param>
    /// <returns>Enumeration of key values.</returns>
    [NotNull, Pure, Obsolete]
    public static System.Collections.Generic.IEnumerable<object> EnumEntryIndices([NotNull] this IContextBoundSettingsStore thіs, [NotNull] SettingsIndexedEntry entry, [CanBeNull] System.Collections.Generic.IDictionary<SettingsKey, object> keyIndices) {
      if (thіs == null) { throw new ArgumentNullException("thіs"); }
      // Only the indices, which are the dictionary keys, are returned; values are discarded.
      return thіs.EnumIndexedValues(entry, keyIndices).Keys;
    }

    /// <summary>Enumerates all keys in a context at a provided indexed key.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="key">The indexed settings key.</param>
    /// <param name="parentKeyIndices">The indices for the parent key of the indexed key specified by the given lambda expression.</param>
    /// <returns>Enumeration of key values.</returns>
    [NotNull, Pure, Obsolete]
    public static System.Collections.Generic.IEnumerable<object> EnumKeyIndices([NotNull] this IContextBoundSettingsStore thіs, [NotNull] SettingsIndexedKey key, [CanBeNull] System.Collections.Generic.IDictionary<SettingsKey, object> parentKeyIndices) {
      // Returns the store's enumeration directly, without the index type check performed by the
      // generic overload.
      return thіs.EnumIndexedKey(key, parentKeyIndices);
    }

    /// <summary>Gets the settings key instance for a particular settings key with indices.</summary>
    /// <param name="thіs">The settings store.</param>
    /// <param name="key">The settings key.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <param name="optimization">The optimization.</param>
    /// <returns>The key object instance.</returns>
    [CanBeNull, Pure]
    public static object GetKey([NotNull] this IContextBoundSettingsStore thіs, [NotNull] SettingsKey key, [CanBeNull] System.Collections.Generic.IDictionary<SettingsKey, object> keyIndices, [NotNull] ISettingsOptimization optimization) {
      if (optimization == null) { throw new ArgumentNullException("optimization"); }
      // Key instance construction is delegated entirely to the optimization. Null is possible and
      // means no instance exists.
      return optimization.GetKey(thіs, key, keyIndices);
    }

    /// <summary>Sets the settings key instance for a particular settings key with indices.</summary>
    /// <param name="thіs">The context-bound settings store.</param>
    /// <param name="key">The key.</param>
    /// <param name="value">The key instance object to set.</param>
    /// <param name="keyIndices">The indices for indexed settings keys.</param>
    /// <param name="optimization">The settings optimization.</param>
    public static void SetKey([NotNull] this IContextBoundSettingsStore thіs, [NotNull] SettingsKey key, [NotNull] object value, [CanBeNull] System.Collections.Generic.IDictionary<SettingsKey, object> keyIndices, [NotNull] ISettingsOptimization optimization) {
      if (optimization == null) { throw new ArgumentNullException("optimization"); }
      // Writing the key instance is delegated entirely to the optimization object.
      optimization.SetKey(thіs, key, value, keyIndices);
    }
  }
}
