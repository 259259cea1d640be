using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;


namespace JetBrains.Application.Settings.Store
{
  /// <summary>
  /// Implementation of IIndexedEntry interface.
  /// </summary>
  /// <typeparam name="TIndex">Type of index.</typeparam>
  /// <typeparam name="TIndexedValue">Type of blocal value.</typeparam>
  public class IndexedEntry<TIndex, TIndexedValue> : IIndexedEntry<TIndex, TIndexedValue>
  {
    [CanBeNull] private IContextBoundSettingsStore myStore;
    private readonly SettingsIndexedEntry myEntry;
    private readonly IDictionary<SettingsKey, object> myKeyIndices;
    private readonly ILogger myLogger;
    [CanBeNull] private Dictionary<TIndex, TIndexedValue> mySnapshot;

    /// <summary>
    /// Initializes a new instance of the <see cref="IndexedEntry{TIndex,TIndexedValue}"/> class.
    /// </summary>
    /// <param name="store">The store.</param>
    /// <param name="entry">The entry.</param>
    /// <param name="keyIndices">The key indices.</param>
    /// <param name="logger">The logger.</param>
    public IndexedEntry([NotNull] IContextBoundSettingsStore store, [NotNull] SettingsIndexedEntry entry, [CanBeNull] IDictionary<SettingsKey, object> keyIndices, [NotNull] ILogger logger)
    {
      if (logger == null)
        throw new ArgumentNullException("logger");

      myStore = store;
      myEntry = entry;
      myKeyIndices = keyIndices;
      myLogger = logger;
    }

    bool IIndexedEntry<TIndex, TIndexedValue>.ContainsIndex(TIndex index)
    {
      if (index == null)
        throw new ArgumentNullException("index");

      TIndexedValue value;
      return TryGetCore(index, out value);
    }
    
    /// <summary>
    /// Sets value for the specified index
    /// </summary>
    /// <param name="index">Key.</param>
    /// <param name="value">Value.</param>
    private void Set([NotNull] TIndex index, [NotNull] TIndexedValue value)
    {
      if (index == null)
        throw new ArgumentNullException("index");
      if (value == null)
        throw new ArgumentNullException("value");

      // A null store means SnapshotAndFreeze has run; writes are refused after freezing.
      if (myStore == null)
        throw new InvalidOperationException(string.Format("The object has been frozen, live operations are not supported."));

      myStore.SetIndexedValue(myEntry, index, myKeyIndices, value);
    }

    TIndexedValue IIndexedEntry<TIndex, TIndexedValue>.Get(TIndex index, TIndexedValue defaultvalue)
    {
      if (index == null)
        throw new ArgumentNullException("index");
      // A null default is rejected, so Get never returns null when the index is absent.
      if (defaultvalue == null)
        throw new ArgumentNullException("defaultvalue");

      TIndexedValue value;
      return TryGetCore(index, out value) ? value : defaultvalue;
    }

    TIndexedValue IIndexedEntry<TIndex, TIndexedValue>.TryGet(TIndex index)
    {
      if (index == null)
        throw new ArgumentNullException("index");

      TIndexedValue value;
      TryGetCore(index, out value);
      // When the index is absent, TryGetCore leaves value as default(TIndexedValue), and that is
      // what is returned.
      return value;
    }

    bool IIndexedEntry<TIndex, TIndexedValue>.TryGet(TIndex index, out TIndexedValue value)
    {
      return TryGetCore(index, out value);
    }

    private bool TryGetCore([NotNull] TIndex index, out TIndexedValue value)
    {
      if (index == null)
        throw new ArgumentNullException("index");

      // The live store takes precedence. The snapshot is consulted only after freezing has cleared
      // myStore.
      if (myStore != null)
      {
        var store = myStore.GetIndexedValue(myEntry, index, myKeyIndices);
        // A null from the store becomes default(TIndexedValue), and the return value reports
        // whether a value was actually there.
        value = (TIndexedValue) (store ?? default(TIndexedValue));
        return store != null;
      }

      // Both sources being null should not happen after construction. It is logged, and the index
      // is then treated as absent rather than thrown on.
      if (mySnapshot == null)
      {
        myLogger.LogAssertion(new InvalidOperationException(string.Format("Inconsistent state: both store and snapshot are unavailable.")));
        value = default(TIndexedValue);
        return false;
      }

      return mySnapshot.TryGetValue(index, out value);
    }

    /// <summary>
    /// Removes value for the specified index
    /// </summary>
    /// <param name="index">Key.</param>
    private void Remove([NotNull] TIndex index)
    {
      if (index == null)
        throw new ArgumentNullException("index");

      // A frozen entry does not throw on Remove, unlike Set. The request is logged and ignored.
      if (myStore != null)
        myStore.RemoveIndexedValue(myEntry, index, myKeyIndices);
      else
        myLogger.LogForeignException(new InvalidOperationException(string.Format("The object has been frozen, live operations are not supported.")));
    }

    /// <summary>
    /// Makes the snapshot of the indexed entry. 
    /// Snapshot is safe to use from any thread. 
    /// The content of the snapshot is fixed and will not be modified.
    /// Freezes the entry, live operations are no longer supported.
    /// </summary>
    public void SnapshotAndFreeze()
    {
      // The snapshot must be filled while myStore is still set, because EnumIndexedValues reads
      // the live store. Clearing myStore first would capture nothing.
      var snapshot = new Dictionary<TIndex, TIndexedValue>();
      snapshot.AddRange(EnumIndexedValues());
      mySnapshot = snapshot;
      // The barrier orders the snapshot writes before the store is cleared, so a thread that sees
      // a null store also sees a filled snapshot.
      Thread.MemoryBarrier();
      // From here on, reads use the snapshot, Set throws, and Remove only logs.
      myStore = null;
    }

    /// <summary>
    /// Possible indices in the entry.
    /// </summary>
    /// <returns>IEnumerable of indices</returns>
    [NotNull]
    public IEnumerable<TIndex> EnumPossibleIndices()
    {
      if (myStore != null)
        return myStore.EnumEntryIndices(myEntry, myKeyIndices).OfType<TIndex>();
      if (mySnapshot != null)
        return mySnapshot.Keys;

      myLogger.LogAssertion(new InvalidOperationException("Inconsistent state: both store and snapshot are unavailable."));
      return EmptyList<TIndex>.InstanceList;
    }


    /// <summary>
    /// Enumerates indices and corresponding values in the entry.
    /// </summary>
    /// <returns>IEnumerable of KeyValuePair (index, indexed value)</returns>
    public IEnumerable<KeyValuePair<TIndex, TIndexedValue>> EnumIndexedValues()
    {
      if (myStore != null)
        return from index in myStore.EnumEntryIndices(myEntry, myKeyIndices).OfType<TIndex>()
          let x = SafeGetValue(index) where x.HasValue
          select x.Value;

      if (mySnapshot != null)
        return mySnapshot;

      myLogger.LogAssertion(new InvalidOperationException("Inconsistent state: both store and snapshot are unavailable."));
      return EmptyList<KeyValuePair<TIndex, TIndexedValue>>.InstanceList;
    }

    /// <summary>
    /// A failing lookup for one index is logged and skipped, so a single bad value does not abort
    /// the whole enumeration.
    /// </summary>
    private KeyValuePair<TIndex, TIndexedValue>? SafeGetValue(TIndex index)
    {
      try
      {
        TIndexedValue value;
        if (!TryGetCore(index, out value))
          return null;

        return new KeyValuePair<TIndex, TIndexedValue>(index, value);
      }
      catch (Exception e)
      {
        myLogger.LogAlgorithmError(e);
        return null;
      }
    }
  }
}
