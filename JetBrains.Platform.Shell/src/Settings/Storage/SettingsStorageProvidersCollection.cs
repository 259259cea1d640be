/*
 * Shell component holding two event-raising collections, one of settings storages and one of mount
 * points, both tied to the component's lifetime. It exposes each one twice: through an explicit
 * IProvider implementation and through a public property. Both routes return the same instance, so
 * items added through either are seen by every subscriber. Both collections start empty.
 */
using System;
using System.Collections.Generic;

using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application.Settings.Storage
{
    [ShellComponent]
    public class SettingsStorageProvidersCollection : IProvider<ISettingsStorage>, IProvider<ISettingsStorageMountPoint>
    {
        readonly ICollectionEvents<ISettingsStorage> myStorages;
        readonly ICollectionEvents<ISettingsStorageMountPoint> myMountPoints;

        public SettingsStorageProvidersCollection([NotNull] Lifetime lifetime)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            // Each collection is backed by a new empty list and is bound to the given lifetime.
            myStorages = new CollectionEvents<ISettingsStorage>(lifetime, "ExposeSettingsStorageProvidersFromChildContainersToParentContainer/Storages", new List<ISettingsStorage>(), false);
            myMountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "ExposeSettingsStorageProvidersFromChildContainersToParentContainer/Mounts", new List<ISettingsStorageMountPoint>(), false);
        }

        /// <summary>
        /// Explicit implementations let one object act as provider of both item types; callers
        /// reach them only through the matching IProvider interface.
        /// </summary>
        ICollectionEvents<ISettingsStorage> IProvider<ISettingsStorage>.Items
        {
            get { return myStorages; }
        }

        ICollectionEvents<ISettingsStorageMountPoint> IProvider<ISettingsStorageMountPoint>.Items
        {
            get { return myMountPoints; }
        }

        
        /// <summary>
        /// Returns the same instance as the IProvider&lt;ISettingsStorage&gt; view, not a copy.
        /// </summary>
        [NotNull]
        public ICollectionEvents<ISettingsStorage> Storages
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return myStorages; }
        }

        [NotNull]
        public ICollectionEvents<ISettingsStorageMountPoint> MountPoints
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return myMountPoints; }
        }

    }
}
