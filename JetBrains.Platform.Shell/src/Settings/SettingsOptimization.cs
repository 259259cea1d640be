/*
 * Builds instances of settings key classes from a settings store and writes them back, using one
 * of two strategies. The reflection strategy creates the instance with Activator. It fills scalar
 * members from one batched GetValues call and fills indexed members with accessor objects, logging
 * and skipping any step that fails. The emitted strategy compiles, once per settings key, a
 * dynamic method that does the same filling, and caches it under a spin lock. It falls back to the
 * reflection strategy whenever compiling or running that method fails, and it always delegates
 * writes to the reflection strategy.
 */
namespace JetBrains.Application.Settings
{
  using JetBrains.Reflection;

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Reflection.Emit;

  using JetBrains.Annotations;
  using JetBrains.Application.Settings.Logging;
  using JetBrains.Application.Settings.Store;
  using JetBrains.Util;
  using JetBrains.Util.Concurrency;
  using JetBrains.Util.Lazy;

  /// <summary>
  /// Contains built-in settings optimization methods.
  /// </summary>
  public static class SettingsOptimization
  {
    /// <summary>
    /// A non-optimized method of settings optimization.
    /// </summary>
    public static readonly ISettingsOptimization DoMeSlowly = new NoOptimization();

    /// <summary>
    /// Default optimization method on the IL Generation base.
    /// </summary>
    public static readonly ISettingsOptimization OptimizeDefault = new EmitLcgOptimization(new WrapLoggerForSettings(Logger.Interface));

    /// <summary>
    /// Reflection-based strategy; it is also the fallback that EmitLcgOptimization uses for both
    /// reads and writes.
    /// </summary>
    private sealed class NoOptimization : ISettingsOptimization
    {
      [Pure]
      public object GetKey(IContextBoundSettingsStore store, SettingsKey key, IDictionary<SettingsKey, object> keyIndices)
      {
        // A null key is the only failure that throws; every later failure is logged and turns into
        // a null result or a partially filled instance.
        if (key == null)
        {
          throw new ArgumentNullException("key");
        }

        ILogger logger = Logger.Interface;

        // A null or empty index dictionary skips this check. Otherwise, if the store reports no
        // data for the key under these indices, the result is null rather than an instance full of
        // defaults.
        if (keyIndices != null && keyIndices.Any() &&
            !store.IsIndexedKeyDefined(key, keyIndices))
        {
          return null;
        }

        Type typeKey;

        try
        {
          // Resolving the key class type can fail at run time; the failure is logged and null is
          // returned, the same as an undefined indexed key.
          typeKey = key.SettingsKeyClassClrType.Bind();
        }
        catch (Exception ex)
        {
          logger.LogAlgorithmError(ex);

          return null;
        }

        object resultKey;

        try
        {
          // Requires a parameterless constructor on the key class; a failure is logged as outer
          // data and yields null.
          resultKey = Activator.CreateInstance(typeKey);
        }
        catch (Exception ex)
        {
          logger.LogOuterDataException(ex);

          return null;
        }

        try
        {
          // The list is built once so that values[i] returned by GetValues lines up with
          // entriesScalar[i]. If any assignment throws, the members after it keep their defaults,
          // but the instance is still returned.
          var entriesScalar = key.Entries.OfType<SettingsScalarEntry>().ToList();
          var values = store.GetValues(entriesScalar, keyIndices);
          for (int i = 0; i < entriesScalar.Count; i++)
          {
            resultKey.SetDynamicFieldOrProperty(entriesScalar[i].SettingsKeyClassMemberName, values[i]);
          }
        }
        catch (Exception ex)
        {
          logger.LogAlgorithmError(ex);
        }

        // Each indexed member gets its own try block, so one failing accessor does not prevent the
        // others from being assigned.
        foreach (var entry in key.Entries.OfType<SettingsIndexedEntry>())
        {
          try
          {
            // Always using IndexEntryAccess here because GetKey method does not support IsIndexedKeyDefined pattern.

            resultKey.SetDynamicFieldOrProperty(entry.SettingsKeyClassMemberName, store.CreateIndexedEntryAccess(entry, keyIndices, logger));
          }
          catch (Exception ex)
          {
            logger.LogAlgorithmError(ex);
          }
        }

        // May be only partially populated if some of the assignments above failed.
        return resultKey;
      }

      /// <summary>
      /// Writes scalar members one by one with no rollback: entries written before a null member or
      /// an indexed entry stay written, and the offending entries are only logged as assertions.
      /// </summary>
      public void SetKey(IContextBoundSettingsStore store, SettingsKey key, object value, IDictionary<SettingsKey, object> keyIndices)
      {
        if (key == null)
        {
          throw new ArgumentNullException("key");
        }

        if (value == null)
        {
          throw new ArgumentNullException("value");
        }

        ILogger logger = Logger.Interface;

        foreach (var entry in key.Entries)
        {
          SettingsIndexedEntry indexedEntry = entry as SettingsIndexedEntry;
          SettingsScalarEntry scalarEntry = entry as SettingsScalarEntry;

          if (scalarEntry != null)
          {
            object entryValue = value.GetDynamicFieldOrProperty(scalarEntry.SettingsKeyClassMemberName);

            // A null member value is not written, so the stored value for that entry keeps
            // whatever it held before.
            if (entryValue != null)
            {
              store.SetValue(scalarEntry, entryValue, keyIndices);
            }
            else
            {
              var ex = new InvalidOperationException(string.Format("All entries of the settings key class should be initialized with a not null value."));

              logger.LogAssertion(ex);
            }
          }
          else if (indexedEntry != null)
          {
            // Indexed entries cannot be written through a key class instance; they are reported
            // and skipped while the remaining scalar entries are still written.
            var ex = new NotSupportedException("Writing settings key with indexed enties is not supported");

            logger.LogAssertion(ex);
          }
          else
          {
            // Neither scalar nor indexed: the entry is logged and skipped rather than aborting the
            // write.
            var ex = new InvalidOperationException(string.Format("Unknown settings entry type {0}.", entry.GetType().Name.QuoteIfNeeded()));

            logger.LogAssertion(ex);
          }
        }
      }
    }

    /// <summary>
    /// Emit IL generation-based optimization method.
    /// </summary>
    public class EmitLcgOptimization : ISettingsOptimization
    {
      /// <summary>
      /// Receives every emission and execution failure.
      /// </summary>
      private readonly ILogger myLogger;

      /// <summary>
      /// Guards myCacheKeyGetters, since a plain Dictionary does not support concurrent writers.
      /// </summary>
      private SpinWaitLock myLockKeyGetters = new SpinWaitLock();

      /// <summary>
      /// Maps each settings key to its compiled getter. A stored null marks a key whose compilation
      /// failed, so that compilation is not retried and reads go straight to the reflection path.
      /// </summary>
      private readonly Dictionary<SettingsKey, Func<IContextBoundSettingsStore, IDictionary<SettingsKey, object>, object>> myCacheKeyGetters = new Dictionary<SettingsKey, Func<IContextBoundSettingsStore, IDictionary<SettingsKey, object>, object>>();

      public EmitLcgOptimization(ISettingsLogger logging)
      {
        myLogger = logging.Logger;
      }

      /// <summary>
      /// Runs the compiled getter when one exists. If it throws, the error is logged and the
      /// reflection path runs instead, so a getter that keeps failing costs both attempts on every
      /// call.
      /// </summary>
      object ISettingsOptimization.GetKey(IContextBoundSettingsStore store, SettingsKey key, IDictionary<SettingsKey, object> keyIndices)
      {
        var getter = TryGetOrCreateKeyGetter(key);

        if (getter != null)
        {
          try
          {
            return getter(store, keyIndices);
          }
          catch (Exception ex)
          {
            myLogger.LogAlgorithmError(ex);
          }
        }

        // Reached when no getter could be compiled or the compiled one threw.
        return DoMeSlowly.GetKey(store, key, keyIndices);
      }

      /// <summary>
      /// The compiled code only reads, so writes always use the reflection strategy.
      /// </summary>
      void ISettingsOptimization.SetKey(IContextBoundSettingsStore store, SettingsKey key, object value, IDictionary<SettingsKey, object> keyIndices)
      {
        DoMeSlowly.SetKey(store, key, value, keyIndices);
      }

      /// <summary>
      /// Compilation happens while the lock is held, so callers for other keys wait until it
      /// finishes; in return, each key is compiled at most once.
      /// </summary>
      [CanBeNull]
      private Func<IContextBoundSettingsStore, IDictionary<SettingsKey, object>, object> TryGetOrCreateKeyGetter([NotNull] SettingsKey key)
      {
        if (key == null)
        {
          throw new ArgumentNullException("key");
        }

        try
        {
          myLockKeyGetters.Enter();

          try
          {
            Func<IContextBoundSettingsStore, IDictionary<SettingsKey, object>, object> getter;

            if (myCacheKeyGetters.TryGetValue(key, out getter))
            {
              return getter;
            }

            try
            {
              // Caches and returns the new getter in one step; on the next call for this key the
              // TryGetValue branch above returns it.
              return myCacheKeyGetters[key] = EmitKeyGetter(key, myLogger);
            }
            catch (Exception ex)
            {
              // Negative caching: later calls for this key get null immediately and fall back
              // without recompiling.
              myCacheKeyGetters[key] = null;

              myLogger.LogAlgorithmError(ex);

              return null;
            }
          }
          finally
          {
            myLockKeyGetters.Exit();
          }
        }
        catch (Exception ex)
        {
          myLogger.LogAlgorithmError(ex);

          return null;
        }
      }

      /// <summary>
      /// Its parameter order matches the DynamicMethod signature emitted below: arg 0 is the scalar
      /// entries, arg 1 the indexed entries, arg 2 the store, arg 3 the key indices and arg 4 the
      /// logger.
      /// </summary>
      private delegate object KeyWriterDelegate(SettingsScalarEntry[] entriesScalar, SettingsIndexedEntry[] entriesIndexed, IContextBoundSettingsStore store, IDictionary<SettingsKey, object> keyIndices, ILogger logger);

      /// <summary>
      /// Looks up the store's GetValues(IList&lt;SettingsScalarEntry&gt;, IDictionary) overload on
      /// first use, so reflection runs once rather than on every compilation. If it is missing, the
      /// throw happens during emission and ends up as a cached null getter.
      /// </summary>
      private static readonly JetBrains.Util.Lazy.Lazy<MethodInfo> myMethodSettingsStoreGetValues = Lazy.Of(
        () =>
        {
          Type type = typeof(IContextBoundSettingsStore);
          Type[] argTypes = new[] {typeof(IList<SettingsScalarEntry>), typeof(IDictionary<SettingsKey, object>)};

          var method = type.GetMethod("GetValues", argTypes);

          if (method == null)
          {
            var e = new InvalidOperationException("Cannot find the method required.");

            throw e;
          }

          return method;
        });

      [NotNull]
      private static Func<IContextBoundSettingsStore, IDictionary<SettingsKey, object>, object> EmitKeyGetter([NotNull] SettingsKey key, [NotNull] ILogger logger)
      {
        if (key == null)
        {
          throw new ArgumentNullException("key");
        }

        if (logger == null)
        {
          throw new ArgumentNullException("logger");
        }

        Type typeKeyClass = key.SettingsKeyClassClrType.Bind();
        SettingsScalarEntry[] entriesScalar = key.Entries.OfType<SettingsScalarEntry>().ToArray();
        SettingsIndexedEntry[] entriesIndexed = key.Entries.OfType<SettingsIndexedEntry>().ToArray();

        // ToDictionary throws on duplicate member names, which fails compilation and sends this
        // key to the reflection path for good.
        var mapEntryNameToKeyEntry = key.Entries.ToDictionary(e => e.SettingsKeyClassMemberName, e => e);

        Dictionary<SettingsEntry, FieldInfo> mapFields = new Dictionary<SettingsEntry, FieldInfo>();
        Dictionary<SettingsEntry, PropertyInfo> mapProperties = new Dictionary<SettingsEntry, PropertyInfo>();

        // Only public instance members are matched. An entry whose member is non-public or missing
        // makes the emitter throw below.
        foreach (MemberInfo member in typeKeyClass.GetMembers(BindingFlags.Instance | BindingFlags.Public))
        {
          var field = member as FieldInfo;

          if (field != null)
          {
            var keyEntry = mapEntryNameToKeyEntry.TryGetValue(field.Name);

            if (keyEntry != null)
            {
              mapFields.Add(keyEntry, field);
            }
          }
          else
          {
            var property = member as PropertyInfo;

            if (property != null)
            {
              var keyEntry = mapEntryNameToKeyEntry.TryGetValue(property.Name);

              if (keyEntry != null)
              {
                mapProperties.Add(keyEntry, property);
              }
            }
          }
        }

        var delegateKeyWriter = EmitKeyGetter_InstanceWriter(typeKeyClass, entriesScalar, entriesIndexed, mapFields, mapProperties);

        // The closure supplies the same arrays whose positions were baked into the IL as
        // constants, so index i in the emitted code refers to entriesScalar[i] and
        // entriesIndexed[i].
        return (store, keyIdices) => delegateKeyWriter(entriesScalar, entriesIndexed, store, keyIdices, logger);
      }

      private static KeyWriterDelegate EmitKeyGetter_InstanceWriter([NotNull] Type typeKeyClass, [NotNull] SettingsScalarEntry[] entriesScalar, [NotNull] SettingsIndexedEntry[] entriesIndexed, [NotNull] Dictionary<SettingsEntry, FieldInfo> mapFields, [NotNull] Dictionary<SettingsEntry, PropertyInfo> mapProperties)
      {
        // The method is owned by the key class with visibility checks skipped, so the emitted code
        // may call the non-public setters returned by GetSetMethod(true). It returns typeKeyClass,
        // which the delegate exposes as object.
        var method = new DynamicMethod("GetKeyFromStore", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static, CallingConventions.Standard, typeKeyClass, new[] {typeof(SettingsScalarEntry[]), typeof(SettingsIndexedEntry[]), typeof(IContextBoundSettingsStore), typeof(IDictionary<SettingsKey, object>), typeof(ILogger)}, typeKeyClass, true);

        var il = method.GetILGenerator();

        // Only arguments 0 to 3 have short Ldarg_N opcodes, so the logger is loaded with Ldarg and
        // an explicit index.
        const int indexArgLogger = 4;

        var opLdargEntriesScalar = OpCodes.Ldarg_0;
        var opLdargEntriesIndexed = OpCodes.Ldarg_1;
        var opLdargStore = OpCodes.Ldarg_2;
        var opLdargKeyIndices = OpCodes.Ldarg_3;
        
        var opLdlocValues = OpCodes.Ldloc_0;
        var opStlocValues = OpCodes.Stloc_0;

        // Local 0 holds the object[] returned by GetValues for the whole method.
        il.DeclareLocal(typeof(object[]));

        // Pushes store, entries and indices as receiver and arguments of GetValues. Dup plus Stloc
        // saves the array while leaving a copy on the stack for the length check.
        il.Emit(opLdargStore);
        il.Emit(opLdargEntriesScalar);
        il.Emit(opLdargKeyIndices);
        il.Emit(OpCodes.Callvirt, myMethodSettingsStoreGetValues.Value);
        il.Emit(OpCodes.Dup);
        il.Emit(opStlocValues);

        // Ldlen yields a native int, so it is converted before being compared with the Int32
        // count. For example, 3 entries and 3 values make Ceq push 1 and the branch skips the
        // throw; 2 values would throw, and GetKey would log it and use the reflection path.
        il.Emit(OpCodes.Ldlen);
        il.Emit(OpCodes.Conv_I4);
        il.Emit(OpCodes.Ldc_I4, entriesScalar.Count());
        il.Emit(OpCodes.Ceq);

        Label labelOk;
        il.Emit(OpCodes.Brtrue_S, labelOk = il.DefineLabel());
        il.Emit(OpCodes.Ldstr, "Entry values count mismatch.");
        il.Emit(OpCodes.Newobj, typeof(InvalidOperationException).GetConstructor(new[] {typeof(string)}));
        il.Emit(OpCodes.Throw);
        il.MarkLabel(labelOk);
        
        // The new instance stays on the stack until Ret returns it. Each assignment first dups it,
        // because Stfld and the setter call both consume the object reference.
        il.Emit(OpCodes.Newobj, typeKeyClass.GetConstructor(Type.EmptyTypes));

        for (int iEntryScalar = 0; iEntryScalar < entriesScalar.Length; iEntryScalar++)
        {
          var entryScalar = entriesScalar[iEntryScalar];

          var typeEntryScalarValue = entryScalar.ValueClrType.Bind();

          il.Emit(OpCodes.Dup);

          il.Emit(opLdlocValues);
          il.Emit(OpCodes.Ldc_I4, (int) iEntryScalar);
          // Loads values[i]. Reference types are checked with Castclass, which lets null through.
          // Value types use Unbox_Any, which throws on null, so a null value for a value-typed
          // entry fails the getter at run time.
          il.Emit(OpCodes.Ldelem_Ref);

          if (!typeEntryScalarValue.IsValueType)
          {
            il.Emit(OpCodes.Castclass, typeEntryScalarValue);
          }
          else
          {
            il.Emit(OpCodes.Unbox_Any, typeEntryScalarValue);
          }

          // If both a field and a property match an entry, the field wins.
          FieldInfo fieldEntry = mapFields.TryGetValue(entryScalar);

          if (fieldEntry != null)
          {
            il.Emit(OpCodes.Stfld, fieldEntry);
          }
          else
          {
            PropertyInfo propertyEntry = mapProperties.TryGetValue(entryScalar);

            if (propertyEntry != null)
            {
              var methodPropertySetter = propertyEntry.GetSetMethod(true);

              // A setter with more than one parameter belongs to an indexer and cannot take the
              // single value on the stack.
              if (!methodPropertySetter.GetParameters().IsSingle())
              {
                var e = new InvalidOperationException("Cannot assign a scalar entry value because the entry member is a property with parameters.");

                throw e;
              }

              // Stack at this call: instance, instance, value. The setter consumes the top two and
              // leaves the instance for the next entry.
              il.Emit(OpCodes.Callvirt, methodPropertySetter);
            }
            else
            {
              // Throwing during emission fails the whole compilation rather than producing a
              // getter that skips this member.
              var e = new InvalidOperationException("Cannot assign a scalar entry value because the key class member of the field or property kind for that entry could not be found.");

              throw e;
            }
          }
        }

        for (int iEntryIndexed = 0; iEntryIndexed < entriesIndexed.Length; iEntryIndexed++)
        {
          var entryIndexed = entriesIndexed[iEntryIndexed];

          var typeEntryIndexIndexerValue = entryIndexed.IndexClrType.Bind();
          var typeEntryIndexedValue = entryIndexed.IndexedValueClrType.Bind();

          // Closes IndexedEntry<,> over the entry's index and value types. Its constructor must
          // take (store, entry, keyIndices, logger), which is the order pushed below.
          var typeIndexEntryAccess = typeof(IndexedEntry<,>).MakeGenericType(typeEntryIndexIndexerValue, typeEntryIndexedValue);

          var argTypesIndexEntryAccessCtor = new[] {typeof(IContextBoundSettingsStore), typeof(SettingsIndexedEntry), typeof(IDictionary<SettingsKey, object>), typeof(ILogger)};

          var ctorIndexEntryAccess = typeIndexEntryAccess.GetConstructor(argTypesIndexEntryAccessCtor);

          if (ctorIndexEntryAccess == null)
          {
            var e = new InvalidOperationException("Could not find indexed entry access ctor.");
           
            throw e;
          }

          il.Emit(OpCodes.Dup);

          // Pushes the constructor arguments in that order; the entry is taken from argument 1 at
          // the same position iEntryIndexed it has in entriesIndexed.
          il.Emit(opLdargStore);
          il.Emit(opLdargEntriesIndexed);
          il.Emit(OpCodes.Ldc_I4, iEntryIndexed);
          il.Emit(OpCodes.Ldelem_Ref);
          il.Emit(opLdargKeyIndices);
          il.Emit(OpCodes.Ldarg, indexArgLogger);
          il.Emit(OpCodes.Newobj, ctorIndexEntryAccess);

          FieldInfo fieldEntry = mapFields.TryGetValue(entryIndexed);

          if (fieldEntry != null)
          {
            il.Emit(OpCodes.Stfld, fieldEntry);
          }
          else
          {
            PropertyInfo propertyEntry = mapProperties.TryGetValue(entryIndexed);

            if (propertyEntry != null)
            {
              var methodPropertySetter = propertyEntry.GetSetMethod(true);

              if (!methodPropertySetter.GetParameters().IsSingle())
              {
                var e = new InvalidOperationException("Cannot assign an indexed entry accessor object because the entry member is a property with parameters.");

                throw e;
              }

              il.Emit(OpCodes.Callvirt, methodPropertySetter);
            }
            else
            {
              var e = new InvalidOperationException("Cannot assign an indexed entry accessor object because the key class member of the field or property kind for that entry could not be found.");

              throw e;
            }
          }
        }

        // Returns the instance that was pushed before the loops, with all members assigned.
        il.Emit(OpCodes.Ret);

        // Creating the delegate finalizes the IL; an invalid body can still throw here, and that
        // counts as a compilation failure.
        return (KeyWriterDelegate) method.CreateDelegate(typeof(KeyWriterDelegate));
      }
    }
  }
}
