/*
 * Base for providers that expose one XML-file-backed settings storage and one mount point over it.
 * The constructor checks its reference arguments, creates the file storage and mounts it at the
 * default path with the requested writability, priority and availability. It keeps the disk-path
 * metadata in step with the path property for the lifetime and applies any extra metadata. Both
 * objects are published through lifetime-bound collections, which the two explicit IProvider
 * implementations return.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Threading;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Util;
// ReSharper disable InconsistentNaming

namespace JetBrains.Application.Settings.Storage {
  public abstract class FileSettingsStorageProviderBase : IProvider<ISettingsStorage>, IProvider<ISettingsStorageMountPoint> {
    private readonly ICollectionEvents<ISettingsStorage> myStorages;
    private readonly ICollectionEvents<ISettingsStorageMountPoint> myMountPoints;

    [NotNull] public readonly XmlFileSettingsStorage XmlFileStorage;
    [NotNull] public readonly ISettingsStorageMountPoint MountPoint;

    protected FileSettingsStorageProviderBase(
      [NotNull] Lifetime lifetime,
      [NotNull] string name,
      [NotNull] IProperty<FileSystemPath> path,
      bool isWritable,
      double priority,
      [NotNull] IIsAvailable isAvailable,
      SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent whenNoContent,
      [NotNull] IThreading threading,
      [NotNull] IFileSystemTracker filetracker,
      [NotNull] FileSettingsStorageBehavior behavior,
      [CanBeNull/*when no extra metadata provided*/] IEnumerable<KeyValuePair<PropertyId, object>> metadata = null
    ) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");
      if (path == null) throw new ArgumentNullException("path");
      if (isAvailable == null) throw new ArgumentNullException("isAvailable");
      if (threading == null) throw new ArgumentNullException("threading");
      if (filetracker == null) throw new ArgumentNullException("filetracker");
      if (behavior == null) throw new ArgumentNullException("behavior");
      // Must run before MountPoint is built, because the mount point wraps XmlFileStorage.Storage.
      XmlFileStorage = new(lifetime, name, path, whenNoContent, threading, filetracker, behavior);
      MountPoint = new SettingsStorageMountPoint(
        XmlFileStorage.Storage,
        SettingsStorageMountPoint.MountPath.Default,
        isWritable ? MountPointFlags.IsWritable : MountPointFlags.None,
        priority,
        isAvailable,
        name
      );
      // Pushes the current path, and each later change, into the DiskFilePath metadata until
      // lifetime ends.
      path.FlowInto(lifetime, MountPoint.Metadata.GetOrCreateProperty(UserFriendlySettingsLayers.DiskFilePath, (FileSystemPath)null));
      // Applied after the path flow. A null metadata argument adds nothing.
      metadata?.ForEach(pair => { MountPoint.Metadata.AsUntyped.Set(pair.Key, pair.Value); });
      // Each collection holds a single item, and this class never changes it afterwards.
      myStorages = new CollectionEvents<ISettingsStorage>(lifetime, "Storages") {XmlFileStorage.Storage};
      myMountPoints = new CollectionEvents<ISettingsStorageMountPoint>(lifetime, "Mounts") {MountPoint};
    }
    
    /// <summary>
    /// Explicit implementations, so the collections are reachable only through the IProvider
    /// interfaces.
    /// </summary>
    ICollectionEvents<ISettingsStorage> IProvider<ISettingsStorage>.Items => myStorages;
    ICollectionEvents<ISettingsStorageMountPoint> IProvider<ISettingsStorageMountPoint>.Items => myMountPoints;
  }
}
