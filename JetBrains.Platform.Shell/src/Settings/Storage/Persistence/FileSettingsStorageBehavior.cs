/*
 * Holds two suppression sets, whose emptiness decides whether settings files may touch the disk.
 * It also asks a live set of providers whether a settings file may be edited.
 * IsDiskOperationAllowed is true while DiskOperationSuppression is empty. IsSaveToDiskAllowed also
 * needs SaveToDiskSuppression to be empty, so any disk-operation suppression blocks saving too.
 * Each provider is bound to this object with its own lifetime when it enters the collection.
 * QueryEditFile is then answered from the same providers.
 */
using System;
using System.Collections.Generic;

using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage.Persistence
{
    [ShellComponent]
    public class FileSettingsStorageBehavior
    {
        private readonly IThreading myThreading;

        /// <summary>
        /// Adding any object suppresses saving for as long as it stays in the set; removing every
        /// such object re-enables saving unless disk operations are also suppressed.
        /// </summary>
        [NotNull] public readonly ICollectionEvents<object> SaveToDiskSuppression;
        [NotNull] public readonly ICollectionEvents<object> DiskOperationSuppression;

        [NotNull] public readonly IProperty<bool> IsDiskOperationAllowed;
        [NotNull] public readonly IProperty<bool> IsSaveToDiskAllowed;

        [NotNull] public readonly ILogger Logger;
        private readonly IEnumerable<IFileSettingsStorageBehaviorProvider> myBehaviorProviders;

        public FileSettingsStorageBehavior(
            [NotNull] Lifetime lifetime,
            [NotNull] IViewable<IFileSettingsStorageBehaviorProvider> behaviorproviders,
            [NotNull] ISettingsLogger logging,
            [NotNull] IThreading threading)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (behaviorproviders == null) throw new ArgumentNullException("behaviorproviders");
            if (logging == null) throw new ArgumentNullException("logging");
            if (threading == null) throw new ArgumentNullException("threading");

            myThreading = threading;
            Logger = logging.Logger;

              // Adding any object here turns IsDiskOperationAllowed false, and through the AND
              // below also IsSaveToDiskAllowed.
              DiskOperationSuppression = new CollectionEvents<object>(lifetime, "LoadFromDiskSuppression");
            IsDiskOperationAllowed = DiskOperationSuppression.CreateIsEmpty(lifetime);

              SaveToDiskSuppression = new CollectionEvents<object>(lifetime, "SaveToDiskSuppression");
            var isSaveToDiskSuppressionEmpty = SaveToDiskSuppression.CreateIsEmpty(lifetime);

            // True only while both suppression sets are empty; a token in either set makes it
            // false.
            IsSaveToDiskAllowed = PropertyBinding.CreateAnd(lifetime, IsDiskOperationAllowed, isSaveToDiskSuppressionEmpty);

            // behavior providers binding
            behaviorproviders.View(lifetime, delegate(Lifetime lifeProvider, IFileSettingsStorageBehaviorProvider provider)
                                             {
                                                 // The provider's lifetime ends when it leaves the
                                                 // collection or the outer lifetime ends, so its
                                                 // bindings to this object end with it.
                                                 provider.Bind(lifeProvider, this);
                                             });

            // as dynamic collection
            myBehaviorProviders = behaviorproviders.ToLiveEnumerable(lifetime);
        }

        /// <summary>
        /// Any provider can veto: the first false answer returns false at once. A provider that
        /// throws is logged and counted as no veto. With no providers the answer is true.
        /// </summary>
        public virtual bool QueryEditFile([NotNull] FileSystemPath path)
        {
            if (path == null) throw new ArgumentNullException("path");

            // Must be called on the dispatcher thread; the assertion fires otherwise.
            myThreading.Dispatcher.AssertAccess();

            foreach (var provider in myBehaviorProviders)
            {
                try
                {
                    if (!provider.QueryEditFile(path))
                        return false;
                }
                catch (Exception e)
                {
                    Logger.LogForeignException(e);
                }
            }

            return true;
        }


        public interface IFileSettingsStorageBehaviorProvider
        {
            void Bind([NotNull] Lifetime lifetime, [NotNull] FileSettingsStorageBehavior behavior);
            bool QueryEditFile([NotNull] FileSystemPath path);
        }
    }
}
