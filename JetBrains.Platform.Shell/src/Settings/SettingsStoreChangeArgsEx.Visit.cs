/*
 * Walks the change tree of a SettingsStoreChangeArgs depth first, calling optional callbacks for
 * changed indexed keys, scalar entries and indexed entries. One VisitContext per walk holds the
 * callbacks, the logger and a dictionary of key indices for the current path. Each key with a
 * readable index adds it on the way down and removes it after its children, so a callback sees the
 * indices of every enclosing indexed key. Failures are logged per node and callback exceptions are
 * logged as foreign, so one failing subtree or callback does not stop the walk.
 */
namespace JetBrains.Application.Settings
{
  using System;
  using System.Collections.Generic;

  using JetBrains.Annotations;
  using JetBrains.Application.Settings.Store;
  using JetBrains.Util;

  /// <summary>
  /// Provides access operations for <see cref="SettingsStoreChangeArgs"/> class instances.
  /// </summary>
  public static class SettingsStoreChangeArgsEx_Visit
  {
    /// <summary>
    /// Visits a <see cref="SettingsStoreChangeArgs"/> graph.
    /// </summary>
    /// <param name="this">
    /// The instance of a <see cref="SettingsStoreChangeArgs"/> class.
    /// </param>
    /// <param name="FIndexedKey">
    /// An action to call when an indexed key changed. Leave null to simply ignore it.
    /// </param>
    /// <param name="FScalarEntry">
    /// An action to call when a scalar entry changed. Leave null to simply ignore it.
    /// </param>
    /// <param name="FIndexedEntry">
    /// An action to call when an indexed entry changed. Leave null to simply ignore it.
    /// </param>
    /// <param name="logger">
    /// The logger to report algorithm errors to. Leave null to use the default interface.
    /// </param>
    public static void Visit(
      [NotNull] this SettingsStoreChangeArgs @this,
      [CanBeNull] Action<SettingsStoreChangeArgs.SettingsKeyInstance, SettingsIndexedKey, Dictionary<SettingsKey, object>> FIndexedKey = null,
      [CanBeNull] Action<SettingsStoreChangeArgs.SettingsEntryInstance, SettingsScalarEntry, Dictionary<SettingsKey, object>> FScalarEntry = null,
      [CanBeNull] Action<SettingsStoreChangeArgs.SettingsEntryInstance, SettingsIndexedEntry, object, Dictionary<SettingsKey, object>> FIndexedEntry = null,
      [CanBeNull] ILogger logger = null)
    {
      if (@this == null)
      {
        throw new ArgumentNullException("this");
      }

      // Without a supplied logger, the default logger receives every error raised during the walk.
      logger = logger ?? Logger.Interface;

      // Every callback receives this context's live KeyIndices dictionary, which keeps changing as
      // the walk continues; a callback must copy it to keep a snapshot.
      VisitContext context = new VisitContext(FIndexedKey, FScalarEntry, FIndexedEntry, logger);

      // Each root key has its own try block, so a failure in one root's subtree does not skip the
      // other roots.
      foreach (var rootKeyInstance in @this.RootKeys)
      {
        try
        {
          Visit_Key(rootKeyInstance, context);
        }
        catch (Exception failure)
        {
          logger.LogAlgorithmError(failure);
        }
      }
    }

    private static void Visit_Key([NotNull] SettingsStoreChangeArgs.SettingsKeyInstance keyinstance, [NotNull] VisitContext context)
    {
      if (keyinstance == null)
      {
        throw new ArgumentNullException("keyinstance");
      }

      if (context == null)
      {
        throw new ArgumentNullException("context");
      }

      // The index is read only when a serialized form exists. If it cannot be read, nothing is
      // added and the walk goes on, so callbacks below this key see no index for it.
      if (keyinstance.IndexSerialized != null)
      {
        try
        {
          var index = keyinstance.TryGetIndexValue();
          if (index != null)
          {
            // Assigning through the indexer overwrites any value already stored for this key
            // instead of throwing on a duplicate.
            context.KeyIndices[keyinstance.SettingsKey] = index;
          }
        }
        catch (Exception failure)
        {
          context.Logger.LogAlgorithmError(failure);
        }
      }

      try
      {
        // Only indexed keys may be marked as changed themselves; a plain key with the flag is
        // reported as an assertion and its entries and children are still visited.
        if (keyinstance.IsChangedItself)
        {
          var indexedKey = keyinstance.SettingsKey as SettingsIndexedKey;

          if (indexedKey != null)
          {
            try
            {
              if (context.FIndexedKey != null)
              {
                context.FIndexedKey(keyinstance, indexedKey, context.KeyIndices);
              }
            }
            catch (Exception failure)
            {
              context.Logger.LogForeignException(failure);
            }
          }
          else
          {
            var failure = new InvalidOperationException("Only indexed keys can have IsChangedItself flag.");

            context.Logger.LogAssertion(failure);
          }
        }
      }
      catch (Exception failure)
      {
        context.Logger.LogAlgorithmError(failure);
      }

      // Entries are visited before child keys, with this key's index already in the dictionary.
      foreach (var entryinstance in keyinstance.Entries)
      {
        try
        {
          Visit_Key_Entry(entryinstance, context);
        }
        catch (Exception failure)
        {
          context.Logger.LogAlgorithmError(failure);
        }
      }

      foreach (var childkeyinstance in keyinstance.Children)
      {
        try
        {
          Visit_Key(childkeyinstance, context);
        }
        catch (Exception failure)
        {
          context.Logger.LogAlgorithmError(failure);
        }
      }

      // Runs after the children, so the index stays visible for the whole subtree and nowhere
      // else. Removing a key that was never added does nothing.
      context.KeyIndices.Remove(keyinstance.SettingsKey);
    }

    private static void Visit_Key_Entry([NotNull] SettingsStoreChangeArgs.SettingsEntryInstance entryinstance, [NotNull] VisitContext context)
    {
      if (entryinstance == null)
      {
        throw new ArgumentNullException("entryinstance");
      }

      if (context == null)
      {
        throw new ArgumentNullException("context");
      }

      // Entries have no children, so an entry that did not change itself has nothing left to
      // visit.
      if (!entryinstance.IsChangedItself)
      {
        return;
      }

      if (entryinstance.SettingsEntry.IsIndexed)
      {
        if (context.FIndexedEntry != null)
        {
          var indexedEntry = (SettingsIndexedEntry) entryinstance.SettingsEntry;
          // An entry whose index cannot be read is skipped silently without calling the callback.
          var index = entryinstance.TryGetIndexValue();
          if (index != null)
          {
            try
            {
              context.FIndexedEntry(entryinstance, indexedEntry, index, context.KeyIndices);
            }
            catch (Exception failure)
            {
              context.Logger.LogForeignException(failure);
            }
          }
        }
      }
      else
      {
        if (context.FScalarEntry != null)
        {
          // Relies on IsIndexed being false only for scalar entries. A failed cast propagates to
          // Visit_Key and is logged there as an algorithm error.
          var scalarEntry = (SettingsScalarEntry) entryinstance.SettingsEntry;

          try
          {
            context.FScalarEntry(entryinstance, scalarEntry, context.KeyIndices);
          }
          catch (Exception failure)
          {
            context.Logger.LogForeignException(failure);
          }
        }
      }
    }

    /// <summary>
    /// Holds the state shared by one walk, so the recursive methods need only a single extra
    /// argument.
    /// </summary>
    private class VisitContext
    {
      public readonly Action<SettingsStoreChangeArgs.SettingsKeyInstance, SettingsIndexedKey, Dictionary<SettingsKey, object>> FIndexedKey;
      public readonly Action<SettingsStoreChangeArgs.SettingsEntryInstance, SettingsScalarEntry, Dictionary<SettingsKey, object>> FScalarEntry;
      public readonly Action<SettingsStoreChangeArgs.SettingsEntryInstance, SettingsIndexedEntry, object, Dictionary<SettingsKey, object>> FIndexedEntry;
      public readonly ILogger Logger;
      /// <summary>
      /// Accumulates key-to-index pairs along the current path; Visit_Key adds and removes them in
      /// matching pairs.
      /// </summary>
      public readonly Dictionary<SettingsKey, object> KeyIndices = new Dictionary<SettingsKey, object>();

      public VisitContext(Action<SettingsStoreChangeArgs.SettingsKeyInstance, SettingsIndexedKey, Dictionary<SettingsKey, object>> FIndexedKey, Action<SettingsStoreChangeArgs.SettingsEntryInstance, SettingsScalarEntry, Dictionary<SettingsKey, object>> FScalarEntry, Action<SettingsStoreChangeArgs.SettingsEntryInstance, SettingsIndexedEntry, object, Dictionary<SettingsKey, object>> FIndexedEntry, ILogger logger)
      {
        this.FIndexedKey = FIndexedKey;
        this.FScalarEntry = FScalarEntry;
        this.FIndexedEntry = FIndexedEntry;
        this.Logger = logger;
      }
    }
  }
}
