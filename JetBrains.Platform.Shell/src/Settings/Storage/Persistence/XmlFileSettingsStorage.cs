/*
 * Binds an in-memory settings storage to an XML file on disk. The constructor creates the storage,
 * an XML stream serializer over it, and a disk-file handler, all tied to the same lifetime. The
 * handler owns the path, the optional file tracking and the save and reload behaviour. The public
 * methods only pass calls through: the Requested variants hand work to the disk file's request
 * handling, while the Now variants reload at once, treating it as a file change, or save with the
 * in-memory diff applied and the write forced.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Storage.Persistence
{
  /// <summary>
  /// File-based persistence for settings.
  /// </summary>
  public class XmlFileSettingsStorage
  {
    /// <summary>
    /// Owns the file path and performs all loading and saving; every disk method of this class
    /// routes through it.
    /// </summary>
    [NotNull] private readonly SettingsStoreSerializationToXmlDiskFile DiskFile;
    [NotNull] public readonly ISettingsStorageSerializable Storage;

    /// <summary>
    /// File extension for settings files, written without a leading dot.
    /// </summary>
    public static readonly string SettingsStorageFileExtension = "DotSettings";

    public XmlFileSettingsStorage(
      [NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] IProperty<FileSystemPath> path,
      SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent whenNoContent, [NotNull] IThreading threading,
      [CanBeNull] IFileSystemTracker filetracker, [NotNull] FileSettingsStorageBehavior behavior)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");
      if (path == null) throw new ArgumentNullException("path");
      if (threading == null) throw new ArgumentNullException("threading");
      if (behavior == null) throw new ArgumentNullException("behavior");

      // The storage is created first because both the serializer and the disk file wrap it. The
      // file tracker is not checked and may be passed on as null.
      Storage = SettingsStorageFactory.CreateStorage(lifetime, name, behavior.Logger);
      var serialization = new SettingsStorageXmlStreamSerialization(lifetime, Storage);
      DiskFile = new SettingsStoreSerializationToXmlDiskFile(
        lifetime, serialization, path, whenNoContent, filetracker, threading, behavior);
    }

    public SettingsStoreSerializationToXmlDiskFile.SavingEmptyContent FileWhenNoContent
    {
      get { return DiskFile.FileWhenNoContent; }
    }

    public void ReloadFromDiskRequested()
    {
      // Passes the reload to the disk file's change-request handling rather than reading the file
      // here.
      DiskFile.ReloadOnFileChangeRequested();
    }

    public void ReloadFromDiskNow()
    {
      DiskFile.Reload(SettingsStoreSerializationToXmlDiskFile.ReloadReason.FileChange);
    }

    public void SaveToDiskRequested()
    {
      DiskFile.SaveRequested();
    }

    public void SaveToDiskNow()
    {
      // Writes even if nothing appears changed, after applying pending in-memory differences.
      DiskFile.Save(SettingsStoreSerializationToXmlDiskFile.SaveDiffFlags.ApplyInMemoryDiff,
                    SettingsStoreSerializationToXmlDiskFile.SaveForcedFlags.ForcedWrite);
    }

    [NotNull]
    public IProperty<FileSystemPath> Path
    {
      // Exposes the disk file's path property itself, so a caller that changes it changes the file
      // this storage uses.
      get { return DiskFile.Path; }
    }

    public override string ToString()
    {
      // The name is taken from the wrapped settings storage.
      return string.Format("XmlFileSettingsStorage({0})", StringUtil.QuoteIfNeeded(((ISettingsStorage) Storage).Name));
    }
  }
}
