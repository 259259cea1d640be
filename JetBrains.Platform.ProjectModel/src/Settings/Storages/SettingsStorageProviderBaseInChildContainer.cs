/*
 * Serves as the base for file settings storages that live in a project or solution container. The
 * file-storage base is built first. This constructor then bridges the storages and mount points it
 * provides into the given collection's Storages and MountPoints for the lifetime.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Storage;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.ProjectModel.DataContext;
using JetBrains.ProjectModel.Impl;
using JetBrains.Threading;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Settings.Storages
{
  public abstract class SettingsStorageProviderBaseInChildContainer : FileSettingsStorageProviderBase
  {
    protected SettingsStorageProviderBaseInChildContainer(
      [NotNull] Lifetime lifetime,
      [NotNull] string name,
      [NotNull] IProperty<FileSystemPath> path,
      bool isWritable,
      double priority,
      [NotNull] IIsAvailable isAvailable,
      JetBrains.Application.Settings.Storage.Persistence.SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent whenNoContent,
      [NotNull] IThreading threading,
      [NotNull] IFileSystemTracker filetracker,
      [NotNull] FileSettingsStorageBehavior behavior,
      [NotNull] SettingsStorageProvidersCollection expose,
      IEnumerable<KeyValuePair<PropertyId, object>> metadata = null)
      : base(lifetime, name, path, isWritable, priority, isAvailable, whenNoContent, threading, filetracker, behavior, metadata)
    {
      // The base constructor has already run when this check fires, so a null collection fails
      // only after the file storage is set up.
      if (expose == null)
        throw new ArgumentNullException("expose");

      ((IProvider<ISettingsStorage>)this).Items.BridgeInto(lifetime, expose.Storages);
      ((IProvider<ISettingsStorageMountPoint>)this).Items.BridgeInto(lifetime, expose.MountPoints);
    }
  }
}
