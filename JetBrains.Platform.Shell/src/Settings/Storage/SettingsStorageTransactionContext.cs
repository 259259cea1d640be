/*
 * Keeps, for one named transaction, the transaction data object that each participating storage
 * created when it joined. It commits or reverts all of them together. Storages join either on the
 * first GetTransactionData call for them or through AttachStorages. Joining runs under a spin lock
 * and publishes a fresh copy of the map, so the unlocked readers in GetTransactionData,
 * CommitAllStorages and RevertAllStorages work on a dictionary that is not modified after
 * publication. Commit and revert log each storage's exception and carry on with the rest.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Application.Settings.Storage
{
    public class SettingsStorageTransactionContext : ISettingsStorageTransactionContext
    {
        private readonly Lifetime myLifetime;
        /// <summary>
        /// Serializes writers only; reads of the map take no lock.
        /// </summary>
        private SpinWaitLock myLockStorageTransactionDataWrite;
        /// <summary>
        /// Passed to each storage when it attaches. May be null for a top-level transaction.
        /// </summary>
        [CanBeNull] private readonly ISettingsStorageTransactionContext myOuterTransaction;

        readonly ILogger myLogger;
        readonly string myName;

        /// <summary>
        /// Replaced as a whole by AttachStorages, never changed in place after assignment, so a
        /// reader that holds a reference sees a stable set.
        /// </summary>
        private IDictionary<ISettingsStorage, ISettingsStorageTransactionData> myMapStorageToTransactionData = new Dictionary<ISettingsStorage, ISettingsStorageTransactionData>();

        public SettingsStorageTransactionContext([NotNull] Lifetime lifetime, [NotNull] string name,
                                                 [CanBeNull] ISettingsStorageTransactionContext transactionOuter,
                                                 [NotNull] ILogger logger)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (name == null) throw new ArgumentNullException("name");
            if (logger == null) throw new ArgumentNullException("logger");

            myLifetime = lifetime;
            myOuterTransaction = transactionOuter;
            myLogger = logger;
            myName = name;
        }

        [NotNull]
        public TData GetTransactionData<TData>([NotNull] ISettingsStorage storage)
            where TData : ISettingsStorageTransactionData
        {
            if (storage == null) throw new ArgumentNullException("storage");
            // Fails once the transaction lifetime has ended, so no data is handed out for a
            // finished transaction.
            myLifetime.AssertIsAlive();

            // ensure data has been attached
            ISettingsStorageTransactionData data;
            // Looked up without the lock. On a miss the storage is attached and the map read
            // again. If attaching failed and was only logged, data stays null and the exception
            // below is raised.
            if (!myMapStorageToTransactionData.TryGetValue(storage, out data))
            {
                ((ISettingsStorageTransactionContext)this).AttachStorages(new [] { storage });
                myMapStorageToTransactionData.TryGetValue(storage, out data);
            }

            if (data == null)
            {
                var invalidOperation = new InvalidOperationException(string.Format("Invalid transaction data on the settings storage."));
                throw invalidOperation;
            }

            // A TData that does not match the storage's data type fails with an invalid cast.
            return (TData)data;
        }

        void ISettingsStorageTransactionContext.AttachStorages([NotNull] IEnumerable<ISettingsStorage> storages)
        {
            if (storages == null)
                throw new ArgumentNullException("storages");

            myLockStorageTransactionDataWrite.Enter();
            try
            {
                var list = new List<KeyValuePair<ISettingsStorage, ISettingsStorageTransactionData>>();

                // Storages already in the map are skipped, so attaching the same storage again
                // does not create a second data object.
                foreach (var storage in storages)
                {
                    if (!myMapStorageToTransactionData.ContainsKey(storage))
                        try
                        {
                            // Each storage creates its own data object, seeing both this
                            // transaction and the outer one.
                            var data = storage.AttachToTransaction(myLifetime, this, myOuterTransaction);
                            if (data == null)
                            {
                                var invalidOperation = new InvalidOperationException(
                                    string.Format(
                                        "The storage has failed to create a transaction data object when attaching to a transaction."));
                                throw invalidOperation;
                            }

                            // The data must point back to the storage that created it; otherwise
                            // it is refused.
                            if (!ReferenceEquals(data.Storage, storage))
                                throw new InvalidOperationException(
                                    string.Format("The transaction data created by a storage does not refer to that storage.")
                                    );

                            list.Add(new KeyValuePair<ISettingsStorage, ISettingsStorageTransactionData>(storage, data));
                        }
                        catch (Exception e)
                        {
                            myLogger.LogForeignException(e);
                        }
                }

                // copy
                var cow = new Dictionary<ISettingsStorage, ISettingsStorageTransactionData>(myMapStorageToTransactionData);

                // extend
                cow.AddRange(list);

                // assign
                myMapStorageToTransactionData = cow;
                // Makes the newly assigned map visible to other threads that read it without
                // taking the lock.
                Thread.MemoryBarrier();
            }
            finally
            {
                myLockStorageTransactionDataWrite.Exit();
            }
        }

        /// <summary>
        /// Reverts every attached storage. One storage's exception is logged and does not stop the
        /// others.
        /// </summary>
        void ISettingsStorageTransactionContext.RevertAllStorages()
        {
            foreach (var data in myMapStorageToTransactionData.Values)
            {
                try
                {
                    data.Revert();
                }
                catch (Exception e)
                {
                    myLogger.LogForeignException(e);
                }
            }
        }

        /// <summary>
        /// Commits every attached storage. Exceptions are logged per storage, so a partial commit
        /// is possible if some fail.
        /// </summary>
        void ISettingsStorageTransactionContext.CommitAllStorages()
        {
            foreach (var data in myMapStorageToTransactionData.Values)
            {
                try
                {
                    data.Commit();
                }
                catch (Exception e)
                {
                    myLogger.LogForeignException(e);
                }
            }
        }

        string ISettingsStorageTransactionContext.Name
        {
            get { return myName; }
        }

        /// <summary>
        /// For a context named "A", this yields "SettingsStorageTransactionContext(A)", with the
        /// name quoted when QuoteIfNeeded decides it must be.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}({1})", GetType().Name, myName.QuoteIfNeeded());
        }
    }
}
