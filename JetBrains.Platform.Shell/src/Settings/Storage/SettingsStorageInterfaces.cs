using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;
using DictionarySlim = System.Collections.Generic.Dictionary<string, object>;

namespace JetBrains.Application.Settings.Storage
{
	public enum SettingsStorageLoadFlag
	{
		/// <summary>
		/// Settings store loads this storage the first time.
		/// </summary>
		FirstTime,
		/// <summary>
		/// Second time when settings store loads storages, currently only used by holders of
		/// ISettingsStorageExportableUnderKey since they are loaded on demand
		/// </summary>
		SecondTime,
		/// <summary>The first load of a storage file.</summary>
		Initial,
		/// <summary>A reload: the loaded entries replace the storage's entries, and the changes are reported.</summary>
		Override,
		/// <summary>A load of all the entries.</summary>
		Full,
		/// <summary>The loaded entries are the storage's default content: they replace it and no change is reported.</summary>
		LoadDefaultContent
	}

	public interface ISettingsStorage
	{
		/// <summary>
		/// Identification of this storage, zero-lenght string is acceptable, must be unique within all storages
		/// configured for a specific install and product. Acceptible characters are all letters, digits
		/// and underscore.
		/// </summary>
		[NotNull] string Name { get; }

		/// <summary>
        /// Get value from storage, might return null
		/// </summary>
        /// <param name="key">key components, minimal length is 1, cannot be null or empty</param>
		/// <param name="transaction">gives access to values in transaction to read</param>
		[CanBeNull] object Get(KeyPathComponents key, ISettingsStorageTransactionContext transaction = null);

		/// <summary>
		/// Set value 
		/// </summary>
        /// <param name="key">key components, minimal length is 1, cannot be null or empty</param>
		/// <param name="value">value to be stored, null is acceptable as valid value</param>
		/// <param name="transaction">provides a mean to sent a specific mark to storage which
		/// is scoped by errors processing </param>
		void Set (KeyPathComponents key, [CanBeNull] object value, ISettingsStorageTransactionContext transaction = null);

        /// <summary>
		/// Add subscription for changes.
		/// 
		/// User is responsible for chunking changes notification since one transaction fires multiple notification
		/// through this interface.
        /// </summary>
		void AdviseChange([NotNull] Lifetime lifetime, [NotNull] Action<SettingsStorageChangeArgs> FOnChange, ISettingsStorageTransactionContext transaction = null);

		/// <summary>
		/// Enumerates items at root or key & all children in depth.
		/// </summary>
		/// <param name="root"> could be empty. In such case enumerate from the current node but only downward</param>
		/// <param name="nTakeChildLevelOnly">how many levels to enumerate</param>
		/// <param name="FCallback">Called for enumerated nodes</param>
		/// <param name="transaction">It is not a check for validity, just passed to Get methods, so pass null for regular reading.</param>
		void Enum(KeyPathComponents root, int nTakeChildLevelOnly, [NotNull]
			Action<KeyPathComponents, object> FCallback, ISettingsStorageTransactionContext transaction = null);
		/// <summary>
		/// Attaches transaction to this storage.
		/// </summary>
		[NotNull] ISettingsStorageTransactionData AttachToTransaction([NotNull] Lifetime lifetime,
			[NotNull] ISettingsStorageTransactionContext transactionToAttach,
			ISettingsStorageTransactionContext transactionOuter = null);
		/// <summary>
		/// Removes all entries that are logically contained by provided path.
		/// </summary>
        void EraseSubtree(KeyPathComponents root, [CanBeNull] ISettingsStorageTransactionContext transaction);
	}
    /// <summary>To be passed in ISettingsStorage functions. Simply, aggregates all changes on this storage.</summary>
    public interface ISettingsStorageTransactionContext
    {
        /// <summary>Provides unique name to be used in PropertyBags and such.</summary>
        [NotNull] string Name { get; }
        /// <summary>Links list of storages to be instantly commited or reverted with one snapshot</summary>
        void AttachStorages ([NotNull] IEnumerable<ISettingsStorage> storages);
		/// <summary>Revert all storages edits registered with this transactions via AttachStorage</summary>
        void RevertAllStorages();
        /// <summary>Commit all storages edits registered with this transactions via AttachStorage</summary>
		void CommitAllStorages();
        /// <summary>Returns data stored in transaction for supplied storage.</summary>
		[NotNull] TData GetTransactionData<TData>([NotNull] ISettingsStorage storage) where TData : ISettingsStorageTransactionData;
    }
    /// <summary>To be passed in ISettingsStorageTransactionContext.GetTransactionData. Simply, tracks all changes </summary>
    public interface ISettingsStorageTransactionData
    {
        /// <summary>Storage, for which transaction data owns</summary>
        [NotNull] ISettingsStorage Storage { get; }
        /// <summary>Finalize registered with transaction context changes marking resukts with commit.</summary>
		void Commit();
		/// <summary>Finalize registered with transaction context changes marking resukts with revert.</summary>
		void Revert();
    }

}
namespace JetBrains.Application.Settings.Storage.Format {
	static class Xmlns
	{
		/// <summary>
		/// These values identify the storage XML format; changing any of them makes files written
		/// earlier unreadable.
		/// </summary>
		public const string XmlNamespaceUri = "urn:shemas-jetbrains-com:settings-storage-xaml";
		public const string ClrNamespace = "JetBrains.Application.Settings.Storage.Format";
		public const string DefaultNamespacePrefix = "ss";
	}
}
namespace JetBrains.Application.Settings.Storage.Persistence
{
	public interface ISettingsStorageSerializationCommon
	{
		[NotNull] string Name { get; }
		/// <summary>
		/// Returns diff listing all edits made in storages since the very first item was loaded
		/// </summary>
		[NotNull] DictionarySlim GetInMemoryChangesDiffCopy();
		/// <summary>
		/// Dirty with in memory changes with regard to file items
		/// </summary>
		[NotNull] IProperty<bool> IsDirty { get; }
		/// <summary>
		/// Whether a storage contains no settings entries deinfed
		/// </summary>
		bool? IsEmpty { get; }
	}

	public interface ISettingsStorageEntriesSerialization : ISettingsStorageSerializationCommon
	{
		/// <summary>
		/// FReadEntries is a factory for the entries; with SecondTime it serves on-demand loading
		/// as described for SettingsStorageLoadFlag.
		/// </summary>
		void Load(SettingsStorageLoadFlag flag, [NotNull] 
			Func<DictionarySlim> FReadEntries);
		/// <summary>
		/// FSave receives the entries and reports through its result whether the write succeeded.
		/// </summary>
		void Save([NotNull] Func<DictionarySlim, bool> FSave);
	}

	public interface ISettingsStorageStreamSerialization : ISettingsStorageSerializationCommon
	{
		/// <summary>
		/// FWithStream opens the source and passes the stream to the callback, so stream ownership
		/// stays with the caller.
		/// </summary>
		void Load(SettingsStorageLoadFlag flag, [NotNull]
			Action<Action<Stream>> FWithStream, [NotNull] ILogger logger);
		/// <summary>
		/// Returns description, if failed - null is returned.
		/// </summary>
		EntriesWriter.RunResult? Save([NotNull] Action<Action<Stream>> FWithReadStream,
			[NotNull] Action<Action<Stream>> FWithWriteStream, [NotNull] ILogger loggerForReading, [NotNull] ILogger loggerForWriting);
	}

}
namespace JetBrains.Application.Settings.Logging
{
	public interface ISettingsLogger
	{
		[NotNull] ILogger Logger { get; }
	}
}
namespace JetBrains.Application.Settings.Store
{
	public interface IIndexedEntry<TIndex, TIndexedValue>
	{
		bool ContainsIndex([NotNull] TIndex index);
		/// <summary>
		/// Returns defaultvalue when the index has no value, so the result is never null.
		/// </summary>
		[NotNull] TIndexedValue Get([NotNull] TIndex index, [NotNull] TIndexedValue defaultvalue);
		[CanBeNull] TIndexedValue TryGet([NotNull] TIndex index);
		bool TryGet([NotNull] TIndex index, [CanBeNull] out TIndexedValue value);
		/// <summary>
		/// After this call the entry is treated as a fixed snapshot; further edits should not
		/// change what is read from it.
		/// </summary>
		void SnapshotAndFreeze();
		[NotNull] IEnumerable<TIndex> EnumPossibleIndices();
		IEnumerable<KeyValuePair<TIndex, TIndexedValue>> EnumIndexedValues();
	}
}
namespace JetBrains.Application.Settings
{
	struct SchemaStorageKeyPathComponent
	{
		public Storage.KeyPathComponent Component;
		public SettingsIndexedKey IndexRequired;
	}

	/// <summary>
    /// Influences only sharable stores with meatadata that serializer type should be the same on
    /// all involved stores.
	/// </summary>
	public enum SettingsStoreSerializerType
	{
		/// <summary>
		/// Uses type if type of a value is of primitive type, otherwise uses XML serialization.
		/// </summary>
		[UsedImplicitly] Auto,
		/// <summary>Allowed types: string, integers, boolean, double, DateTime, TimeSpan</summary>
		[UsedImplicitly] Primitive,
		TypeConverterToInvariantString,
		/// <summary>Uses XML serialization</summary>
		XmlSerializer,
		/// <summary>Uses XAML serialization</summary>
		XamlSerializer,
		BinaryFormatter
	}
}
namespace JetBrains.Threading
{
	public interface IThreading
	{
		[NotNull] JetDispatcher Dispatcher { get; }
		[NotNull] ReentrancyGuard ReentrancyGuard { get; }
		[NotNull] GroupingEventHosts GroupingEvents { get; }
		[NotNull] TimedActionsHost TimedActions { get; }
		[NotNull] IProperty<bool> IsRecurringActivityAllowed { get; }
		[NotNull] ThreadManager ThreadManager { get; }
	}
}

namespace JetBrains.Application.Threading
{
	public enum MultiCoreFiberStrategy
	{
		Disable,
		Normal,
		Agressive,

	}

	public interface IMultiCoreFibers : IDisposable
	{
		/// <summary>
		/// Jobs queued by EnqueuePriorityJob are meant to run ahead of ones queued here.
		/// </summary>
		void EnqueueJob( System.Action action ) ;
		void EnqueuePriorityJob( System.Action action ) ;
	}

}
namespace JetBrains.Application.Settings
{
	public interface ISettingsOptimization
	{
		/// <summary>
		/// Pure read: returns null when the key has no value in the bound store; keyIndices selects
		/// the entry of an indexed key and may be null for a plain key.
		/// </summary>
		[CanBeNull, Pure] object GetKey([NotNull] IContextBoundSettingsStore store, [NotNull] SettingsKey key, [CanBeNull] IDictionary<SettingsKey, object> keyIndices);
		/// <summary>
		/// Value must not be null here, unlike ISettingsStorage.Set, which accepts null as a stored
		/// value.
		/// </summary>
		void SetKey([NotNull] IContextBoundSettingsStore store, [NotNull] SettingsKey key, [NotNull] object value, [CanBeNull] IDictionary<SettingsKey, object> keyIndices);
	}

	public interface ISettingsStore : ISettingsChangedEventSource
	{
		[NotNull] ISettingsSchema Schema { [DebuggerStepThrough] get; }
		[NotNull] DataContexts DataContexts { [DebuggerStepThrough] get; }
		[NotNull] Store.Implementation.SettingsStorageMountPoints MountPoints { get; }
		[Obsolete("Use BindToContextLive or BindToContextTransient.")]
		[NotNull] IContextBoundSettingsStore BindToContext([NotNull] IDataContext context);
		[Obsolete("Use BindToContextLive or BindToContextTransient.")]
		[NotNull] IContextBoundSettingsStore BindToContexts([NotNull] IDataContext contextNarrow, [NotNull] IDataContext contextWide);
		/// <summary>
		/// Live bindings track context changes until the lifetime ends; the transient form captures
		/// the context once and does not follow it.
		/// </summary>
		[NotNull] IContextBoundSettingsStoreLive BindToContextLive([NotNull] Lifetime lifetime, [NotNull] ContextRange contextrange, Store.Implementation.BindToContextFlags flags = Store.Implementation.BindToContextFlags.Normal);
		[NotNull] IContextBoundSettingsStore BindToContextTransient([NotNull] ContextRange contextrange, Store.Implementation.BindToContextFlags flags = Store.Implementation.BindToContextFlags.Normal);
		/// <summary>
		/// The nested transaction is scoped by the lifetime, and the name distinguishes it from
		/// other transactions.
		/// </summary>
		[NotNull] ISettingsStoreInTransaction CreateNestedTransaction([NotNull] Lifetime lifetime, [NotNull] string name);
		[NotNull] IEnumerable<ISettingsStorageMountPoint> GetOrderedMountPointsInContext([NotNull] IDataContext context);

		/// <summary>
		/// Transient binding over a fixed mount sequence; the last mount in the wide context marks
		/// where the narrow context ends, and null leaves no such boundary.
		/// </summary>
		[NotNull]
		IContextBoundSettingsStore BindToMountPoints(
			[NotNull] IEnumerable<ISettingsStorageMountPoint> mounts,
			ISettingsStorageMountPoint mountLastInWideContext = null,
			Store.Implementation.BindToContextFlags flags = Store.Implementation.BindToContextFlags.Normal);


		/// <summary>
		/// Live binding: follows additions and removals in the mounts list and changes of the
		/// wide-context boundary for as long as the lifetime lasts.
		/// </summary>
		[NotNull] IContextBoundSettingsStoreLive BindToMountPoints(
			Lifetime lifetime,
			[NotNull] IListEvents<ISettingsStorageMountPoint> mounts,
			[NotNull] IProperty<ISettingsStorageMountPoint> mountLastInWideContext,
		    Store.Implementation.BindToContextFlags flags = Store.Implementation.BindToContextFlags.Normal);

		/// <summary>
		/// Null when no transaction is active over the mount points.
		/// </summary>
		[CanBeNull] Storage.ISettingsStorageTransactionContext MountingPointsTransaction { get; }
	}

	public interface ISettingsStorageMountPoint
	{
		string Name { get; }
		[NotNull] IIsAvailable IsAvailable { get; }
		/// <summary>
		/// Ordering key among mount points that apply in one context;
		/// GetOrderedMountPointsInContext returns them in this order.
		/// </summary>
		double Priority { get; }
		MountPointFlags Flags { get; }

		[NotNull] IPropertyBag Metadata { get; }
		[NotNull] Storage.ISettingsStorage Storage { get; }
        [NotNull] Store.Implementation.SettingsStorageMountPoint.MountPath PathInStorage { get; }
	}

	/// <summary>
	/// Bit values 1 and 2 combine, so a mount point can hold defaults and also be writable (value
	/// 3).
	/// </summary>
	[Flags]
	public enum MountPointFlags
	{
		None = 0,
		IsDefaultValues = 1,
		IsWritable = 2
	}

	/// <summary>
	/// ISettingsStore is shared by most parts of the product and usually contains set of settings
	/// required by the product and the user. ISettingsStoreInTransaction is used to allow
	/// each subsystem to have its own settings/overrides space, so that all changes can be
	/// committed or reverted together.
	/// </summary>
	public interface ISettingsStoreInTransaction : ISettingsStore
	{
		void CommitTransaction();
		void RevertTransaction();
	}
}
namespace JetBrains.ProjectModel
{
	public enum FileSystemChangeType
	{
		/// <summary>
		/// UNKNOWN covers changes the source could not classify; visitors should handle it rather
		/// than assume one of the named kinds.
		/// </summary>
		ADDED, DELETED, CHANGED, SUBTREE_CHANGED, RENAMED, UNKNOWN
	}
	public interface IFileSystemChangeDeltaVisitor
	{
		void Visit(FileSystemChangeDelta delta);
	}
}
namespace JetBrains.Application.Settings.Extentions
{
	public interface ICachedSettingsReader<out T>
	{
		T ReadData(IContextBoundSettingsStore store);
		/// <summary>
		/// The key this reader reads from, so the cache can tell which key's changes make its data
		/// stale.
		/// </summary>
		SettingsKey KeyExposed { get;  }
	}

	public interface ISettingsCache
	{
		/// <summary>
		/// Results are cached per reader; the lifetime bounds how long the caller relies on the
		/// cached data.
		/// </summary>
		T GetData<T>(Lifetime lifetime, ICachedSettingsReader<T> reader) where T : class;
	}
}
namespace JetBrains.Application.Settings.Store.Implementation
{
	[Flags]
	public enum BindToContextFlags
	{
		/// <summary>
		/// Zero is the no-flags value; IgnoreReadonlyFlag uses bit 2, so bit 1 is free for another
		/// flag.
		/// </summary>
		Normal = 0,
		IgnoreReadonlyFlag = 2
	}

	public interface ISettingsChangeDispatch
	{
		/// <summary>
		/// The returned action is the handle a caller invokes to request dispatch; registration is
		/// tied to the lifetime, so FDispatch is not called after it ends.
		/// </summary>
		[NotNull] Action RegisterForDispatch([NotNull] Lifetime lifetime, [NotNull] Action FDispatch);
		/// <summary>
		/// Must be paired with ResumeThreadDispatch, so suppression of dispatch on the calling
		/// thread does not outlive the work it covers.
		/// </summary>
		void SuppressThreadDispatch();
		void ResumeThreadDispatch();
	}
}
