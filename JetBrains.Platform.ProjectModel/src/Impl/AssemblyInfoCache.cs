/*
 * Caches each assembly file's identity (name and MVID) and platform, grouped by folder and keyed
 * by the folder's upper canonical path. Lookups go through GetAssemblyInfo under one lock. A
 * cached entry is reused while its stored modification time still matches the file; otherwise the
 * file is read again through AssemblyNameReader. Each folder entry holds a tracker cookie from
 * AdviseDirectoryChanges, and ApplyExternalChange drops the folder entries a change delta touches
 * and releases their cookies, so the next lookup reads afresh. When caches are persisted, solution
 * load tasks restore the binary cache file and later write it back, and the end of the lifetime
 * releases every cookie still held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;
using JetBrains.Util.Extension;
using AssemblyInfo = JetBrains.Metadata.Utils.AssemblyNameReader.AssemblyInfo;

namespace JetBrains.ProjectModel.Impl
{
  [SolutionInstanceComponent]
  public sealed class AssemblyInfoCache
  {
    /// <summary>
    /// Keys are folder upper canonical paths. Entries restored from the cache file have a null
    /// Cookie until the first lookup in that folder starts tracking it.
    /// </summary>
    private readonly Dictionary<string, DirectoryEntry> myDirectories = new Dictionary<string, DirectoryEntry>();
    /// <summary>
    /// Guards myDirectories and the entries inside it for the public methods, SaveCache and the
    /// lifetime cleanup.
    /// </summary>
    private readonly object mySync = new object();
    private readonly IFileSystemTracker myTracker;
    private readonly PlatformManager myPlatformManager;
    private readonly SolutionCachesConfiguration mySolutionCachesConfiguration;
    private readonly ISolution mySolution;
    private readonly ISolutionLoadTasksScheduler myScheduler;

    public AssemblyInfoCache(
      Lifetime lifetime,
      IFileSystemTracker tracker,
      PlatformManager platformManager,
      SolutionCachesConfiguration solutionCachesConfiguration,
      ISolution solution,
      ISolutionLoadTasksScheduler scheduler)
    {
      mySolution = solution;
      myScheduler = scheduler;
      myTracker = tracker;
      myPlatformManager = platformManager;
      mySolutionCachesConfiguration = solutionCachesConfiguration;
      // Load and Save tasks are queued only when persistence is on; otherwise the cache starts
      // empty and nothing is written.
      if (solutionCachesConfiguration.PersistCaches)
      {
        myScheduler.EnqueueTask(
          new SolutionLoadTask(
            "AssemblyInfoCache::Load",
            SolutionLoadTaskKinds.None,
            () => ReadCache()));

        // The Save task is queued with kind Done and writes the entries to the same path that
        // ReadCache reads from.
        myScheduler.EnqueueTask(
          new SolutionLoadTask(
            "AssemblyInfoCache::Save",
            SolutionLoadTaskKinds.Done,
            () => SaveCache(GetCacheFilePath())));
      }

      // Entries loaded from disk and never looked up still have a null cookie, so they are skipped
      // here.
      lifetime.AddAction(() =>
        {
          lock (mySync)
            foreach (var keyValuePair in myDirectories)
            {
              if (keyValuePair.Value.Cookie != null)
                DisposeCookie(keyValuePair.Value.Cookie);
            }
        });
    }

    /// <summary>
    /// A folder's tracker cookie plus its assembly entries. File names are compared
    /// case-insensitively, so "A.dll" and "a.dll" share one entry.
    /// </summary>
    private class DirectoryEntry
    {
      public FileSystemTrackerRequestCookie Cookie;
      public readonly Dictionary<string, AssemblyEntry> Assemblies = new Dictionary<string, AssemblyEntry>(StringComparer.InvariantCultureIgnoreCase);

      public DirectoryEntry(FileSystemTrackerRequestCookie cookie)
      {
        Cookie = cookie;
      }

      public void DumpState([NotNull] TextWriter writer)
      {
        writer.WriteLine("Entries:");
        foreach (KeyValuePair<string, AssemblyEntry> keyValuePair in Assemblies)
        {
          writer.WriteLine(keyValuePair.Key);
          keyValuePair.Value.Dump(writer);
          writer.WriteLine();
        }
      }
    }

    /// <summary>
    /// The cached result for one file: AssemblyInfo (null for a missing or unreadable file), the
    /// time it was checked against, a lazily filled PlatformId and a flag for a confirmed time
    /// stamp.
    /// </summary>
    private sealed class AssemblyEntry
    {
      private readonly DateTime myLastModificationTime;

      public DateTime LastModificationTime { get { return myLastModificationTime; } }

      public AssemblyInfo AssemblyInfo { get; private set; }

      public PlatformID PlatformId { get; set; }

      /// <summary>
      /// Restored and missing-file entries start false, so the next lookup checks the disk. Once
      /// true, lookups return without touching the disk until the folder entry is invalidated.
      /// </summary>
      public bool IsDateStampChecked { get; set; }

      public AssemblyEntry([CanBeNull] AssemblyInfo assemblyInfo, DateTime lastModificationTime)
      {
        myLastModificationTime = lastModificationTime;
        AssemblyInfo = assemblyInfo;
        IsDateStampChecked = false;
      }

      public void Dump([NotNull] TextWriter writer)
      {
        if (AssemblyInfo != null)
        {
          writer.WriteLine("AssemblyInfo:");
          writer.WriteLine(AssemblyInfo.AssemblyName);
          writer.WriteLine(AssemblyInfo.Mvid);
        }

        if (PlatformId != null)
        {
          writer.WriteLine("PlatformId:");
          writer.WriteLine(PlatformId);
        }
      }
    }

    private void DisposeCookie(FileSystemTrackerRequestCookie cookie)
    {
      if (cookie != null)
        myTracker.UnadviseChanges(new[] { cookie });
    }

    /// <summary>
    /// Removes only the folder entry whose key equals this path and releases its cookie; an
    /// uncached path is a no-op.
    /// </summary>
    private void Invalidate(FileSystemPath pathToInvalidate)
    {
      string upperCanonicalPath = pathToInvalidate.UpperCanonicalPath;
      DirectoryEntry directoryEntry;
      if (myDirectories.TryGetValue(upperCanonicalPath, out directoryEntry))
      {
        myDirectories.Remove(upperCanonicalPath);
        DisposeCookie(directoryEntry.Cookie);
      }
    }

    /// <summary>
    /// A changed path may be a cached folder or a file inside one, so both the path and its parent
    /// are dropped. For a change to C:\Lib\a.dll, the keys C:\LIB\A.DLL and C:\LIB are tried.
    /// </summary>
    private void InvalidatePathAndParent(FileSystemPath pathToInvalidate)
    {
      Invalidate(pathToInvalidate);
      FileSystemPath folder = pathToInvalidate.Directory;
      if (!folder.IsEmpty)
        Invalidate(folder);
    }

    /// <summary>
    /// Drops every folder entry at or below the given root; an empty path removes nothing.
    /// </summary>
    private void ResetRecursively(string upperCanonicalPath)
    {
      if (upperCanonicalPath == string.Empty)
        return;

      // Matches are copied with ToList first, because removing from a Dictionary while enumerating
      // it throws.
      List<KeyValuePair<string, DirectoryEntry>> entries =
        myDirectories.Where(folderEntry => IsPrefixOf(upperCanonicalPath, folderEntry.Key)).ToList();
      foreach (var entry in entries)
      {
        myDirectories.Remove(entry.Key);
        DisposeCookie(entry.Value.Cookie);
      }
    }

    /// <summary>
    /// True when itemPath equals rootPath or continues it after a separator: "C:\LIB" matches
    /// "C:\LIB" and "C:\LIB\X" but not "C:\LIBS". Ordinal comparison suffices because keys are
    /// already upper-cased.
    /// </summary>
    private static bool IsPrefixOf(string rootPath, string itemPath)
    {
      if (itemPath.Length < rootPath.Length)
        return false;

      if ((itemPath.Length != rootPath.Length) && (itemPath[rootPath.Length] != FileSystemDefinition.DirectorySeparatorChar))
        return false;

      return itemPath.StartsWith(rootPath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Every path through this method leaves a tracked folder entry and an entry for
    /// assemblyFileName, which GetPlatformId relies on. fullAssemblyPath stays null only on the
    /// confirmed fast path; otherwise it holds combineFunc's result.
    /// </summary>
    [CanBeNull]
    public AssemblyInfo GetAssemblyInfo([NotNull] FileSystemPath folderPath, [NotNull] string assemblyFileName, [NotNull] Func<FileSystemPath, string, FileSystemPath> combineFunc, out FileSystemPath fullAssemblyPath)
    {
      lock (mySync)
      {
        fullAssemblyPath = null;
        DirectoryEntry directoryEntry;

        if (myDirectories.TryGetValue(folderPath.UpperCanonicalPath, out directoryEntry))
        {
          // Folder entries restored from the cache file get their tracking here, on first use.
          if (directoryEntry.Cookie == null)
          {
            FileSystemTrackerRequestCookie cookie = myTracker.AdviseDirectoryChanges(folderPath, false);
            directoryEntry.Cookie = cookie;
          }
          AssemblyEntry assemblyEntry;
          if (directoryEntry.Assemblies.TryGetValue(assemblyFileName, out assemblyEntry))
          {
            // Fast path: no disk access and no combined path.
            if (assemblyEntry.IsDateStampChecked)
              return assemblyEntry.AssemblyInfo;

            fullAssemblyPath = combineFunc(folderPath, assemblyFileName);
            if (fullAssemblyPath.ExistsFile)
            {
              // If the file is gone or its time differs, the stale entry is removed and the code
              // falls through to re-read, reusing the path already combined.
              if (assemblyEntry.LastModificationTime.Equals(fullAssemblyPath.FileModificationTimeUtc))
              {
                assemblyEntry.IsDateStampChecked = true;
                return assemblyEntry.AssemblyInfo;
              }
            }
            directoryEntry.Assemblies.Remove(assemblyFileName);
          }
        }
        else
        {
          FileSystemTrackerRequestCookie cookie = myTracker.AdviseDirectoryChanges(folderPath, false);
          directoryEntry = new DirectoryEntry(cookie);
          myDirectories.Add(folderPath.UpperCanonicalPath, directoryEntry);
        }
        if (fullAssemblyPath == null)
        {
          fullAssemblyPath = combineFunc(folderPath, assemblyFileName);
        }
        if (fullAssemblyPath.ExistsFile)
        {
          AssemblyInfo assemblyInfo = AssemblyNameReader.GetAssemblyInfo(fullAssemblyPath);
          // An unreadable file is cached as null with the flag set, so it is not probed again
          // until its folder is invalidated.
          DateTime lastModificationTime = (assemblyInfo == null) ? DateTime.Now : fullAssemblyPath.FileModificationTimeUtc;
          var assemblyEntry = new AssemblyEntry(assemblyInfo, lastModificationTime)
          {
            IsDateStampChecked = true
          };
          directoryEntry.Assemblies[assemblyFileName] = assemblyEntry;
          return assemblyInfo;
        }
        // A missing file gets a null entry with the flag false, so each later lookup checks again
        // whether it exists.
        directoryEntry.Assemblies[assemblyFileName] = new AssemblyEntry(null, DateTime.Now);
        return null;
      }
    }

    /// <summary>
    /// Passes a combine function that returns assemblyPath itself, so the lookup uses that exact
    /// path. The nested lock is re-entered on the same thread. PlatformManager is asked once per
    /// entry, and the stored result is reused until the entry is dropped.
    /// </summary>
    [NotNull]
    public PlatformID GetPlatformId([NotNull] FileSystemPath assemblyPath)
    {
      lock (mySync)
      {
        string assemblyName = assemblyPath.Name;
        FileSystemPath dir = assemblyPath.Directory;
        FileSystemPath path;

        GetAssemblyInfo(assemblyPath.Directory, assemblyPath.Name, (FileSystemPath _, string __) => assemblyPath, out path);

        // Neither indexer can miss, because GetAssemblyInfo has just ensured both entries under
        // the same directory and name.
        AssemblyEntry entry = myDirectories[dir.UpperCanonicalPath].Assemblies[assemblyName];
        return entry.PlatformId ?? (entry.PlatformId = myPlatformManager.GetAssemblyPlatformId(assemblyPath));
      }
    }

    /// <summary>
    /// Writes a DirectoryEntry tag, the folder key and the folder body for each folder, then one
    /// EOF tag. Failures are logged with the stack trace and not rethrown.
    /// </summary>
    private void SaveCache(FileSystemPath cacheFilePath)
    {
      lock (mySync)
      {
        try
        {
          using (Stream stream = cacheFilePath.OpenFileForWriting())
          {
            BinaryWriter writer = new BinaryWriter(stream);
            foreach (KeyValuePair<string, DirectoryEntry> keyValuePair in myDirectories)
            {
              writer.Write((byte)EntryKind.DirectoryEntry);
              writer.Write(keyValuePair.Key);
              DirectoryEntry value = keyValuePair.Value;
              WriteDirectoryEntry(writer, value);
            }
            writer.Write((byte)EntryKind.EOF);
          }
        }
        catch (Exception ex)
        {
          Logger.LogMessage("Error while serializing assembly info cache. Details: {0}", ex.StackTrace);
        }
      }
    }

    /// <summary>
    /// Tags are written as the members' ordinal bytes, from DirectoryEntry 0 to NoPlatformID 5, so
    /// reordering or inserting members changes how existing cache files are read.
    /// </summary>
    private enum EntryKind
    {
      DirectoryEntry,
      AssemblyEntry,
      EndOfDirectoryEntry,
      EOF,
      PlatformID,
      NoPlatformID
    }

    /// <summary>
    /// Does nothing if the file is absent. Any error, such as a truncated stream, an unexpected tag
    /// or a duplicate key, is logged and ends the read, and folders already added stay.
    /// </summary>
    private void ReadCache()
    {
      try
      {
        FileSystemPath cacheFilePath = GetCacheFilePath();
        if (!cacheFilePath.ExistsFile)
          return;
        using (Stream stream = cacheFilePath.OpenFileForReading())
        {
          BinaryReader reader = new BinaryReader(stream);
          while (true)
          {
            var entryKind = (EntryKind)reader.ReadByte();
            if (entryKind == EntryKind.EOF)
              break;

            switch (entryKind)
            {
              case EntryKind.DirectoryEntry:
                string directory = reader.ReadString();
                DirectoryEntry directoryEntry = ReadDirectoryEntry(reader);
                // Add throws on a duplicate key, which aborts the rest of the read through the
                // catch.
                myDirectories.Add(directory, directoryEntry);
                break;

              case EntryKind.AssemblyEntry:
                throw new InvalidDataException("Error while reading assembly info cache: assembly entry is on the same level as directory entry.");
              default:
                throw new ArgumentOutOfRangeException();
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogMessage("Error while reading assembly info cache. Details: {0}", ex.StackTrace);
      }
    }

    [NotNull]
    public FileSystemPath GetCacheFilePath()
    {
      return mySolutionCachesConfiguration.GetSolutionCacheFolder(mySolution).Combine("AssemblyInfoCache.dat");
    }

    /// <summary>
    /// Diagnostic text output that shows only the last two segments of each folder key.
    /// </summary>
    public void Dump([NotNull] TextWriter writer)
    {
      lock (mySync)
      {
        foreach (KeyValuePair<string, DirectoryEntry> keyValuePair in myDirectories)
        {
          var folder = new FileSystemPath(keyValuePair.Key);
          writer.WriteLine("Directory: .../{0}/{1}", folder.Directory.Name, folder.Name);
          keyValuePair.Value.DumpState(writer);
          writer.WriteLine();
        }
      }
    }

    /// <summary>
    /// Only entries with a non-null AssemblyInfo are written, so missing or unreadable files are
    /// probed again in the next session. Cookies are never written.
    /// </summary>
    private void WriteDirectoryEntry([NotNull] BinaryWriter writer, DirectoryEntry value)
    {
      foreach (var keyValuePair in value.Assemblies)
      {
        if (keyValuePair.Value.AssemblyInfo != null)
        {
          writer.Write((byte)EntryKind.AssemblyEntry);
          writer.Write(keyValuePair.Key);
          WriteAssemblyEntry(writer, keyValuePair.Value);
        }
      }
      writer.Write((byte)EntryKind.EndOfDirectoryEntry);
    }

    /// <summary>
    /// Layout: full name string, modification time as a ToBinary Int64, 16 MVID bytes, then a
    /// PlatformID tag followed by platform data, or a NoPlatformID tag. ReadAssemblyEntry reads in
    /// this same order.
    /// </summary>
    private void WriteAssemblyEntry([NotNull] BinaryWriter writer, AssemblyEntry value)
    {
      string text = value.AssemblyInfo.AssemblyName.FullName;
      writer.Write(text);
      DateTime dateTime = value.LastModificationTime;
      writer.Write(dateTime.ToBinary());
      writer.Write(value.AssemblyInfo.Mvid.ToByteArray());
      if (value.PlatformId != null)
      {
        writer.Write((byte)EntryKind.PlatformID);
        value.PlatformId.WritePlatformId(writer);
      }
      else
        writer.Write((byte)EntryKind.NoPlatformID);
    }

    /// <summary>
    /// Reads until EndOfDirectoryEntry. Tags other than AssemblyEntry consume only their byte. The
    /// entry has no cookie yet.
    /// </summary>
    private DirectoryEntry ReadDirectoryEntry(BinaryReader reader)
    {
      var directoryEntry = new DirectoryEntry(null);
      for (;;)
      {
        EntryKind entryKind = (EntryKind)reader.ReadByte();
        if (entryKind == EntryKind.EndOfDirectoryEntry)
          break;

        if (entryKind == EntryKind.AssemblyEntry)
        {
          var prefix = reader.ReadString();

          AssemblyEntry assemblyEntry = ReadAssemblyEntry(reader);
          directoryEntry.Assemblies[prefix] = assemblyEntry;
        }
      }
      return directoryEntry;
    }

    /// <summary>
    /// Rebuilds AssemblyInfo from the name string and MVID. The new entry's flag is false, so its
    /// first lookup compares the stored time with the file. Any tag other than PlatformID leaves
    /// PlatformId null.
    /// </summary>
    private AssemblyEntry ReadAssemblyEntry(BinaryReader reader)
    {
      string assemblyName = reader.ReadString();
      var dateTimeBinary = reader.ReadInt64();
      var dateTime = DateTime.FromBinary(dateTimeBinary);
      var mvidByteArray = reader.ReadBytes(16);
      var mvid = new Guid(mvidByteArray);
      var assemblyInfo = new AssemblyInfo(new AssemblyNameInfo(assemblyName), mvid);
      var assemblyEntry = new AssemblyEntry(assemblyInfo, dateTime);
      var entryKind = (EntryKind)reader.ReadByte();
      if (entryKind == EntryKind.PlatformID)
      {
        PlatformID platformID = PlatformID.ReadPlatformId(reader);
        assemblyEntry.PlatformId = platformID;
      }

      return assemblyEntry;
    }

    public void ApplyExternalChange(FileSystemChangeDelta fscd)
    {
      lock (mySync)
      {
        fscd.Accept(new Visitor(this));
      }
    }

    private class Visitor : RecursiveFileSystemChangeDeltaVisitor
    {
      private readonly AssemblyInfoCache myAssemblyInfoCache;

      public Visitor(AssemblyInfoCache assemblyInfoCache)
      {
        myAssemblyInfoCache = assemblyInfoCache;
      }

      /// <summary>
      /// Added, deleted, renamed and changed paths drop the path and its parent. SUBTREE_CHANGED
      /// drops everything under the old path, UNKNOWN is ignored, and any other value throws.
      /// </summary>
      public override void Visit(FileSystemChangeDelta delta)
      {
        base.Visit(delta);

        switch (delta.ChangeType)
        {
          case FileSystemChangeType.ADDED:
            myAssemblyInfoCache.InvalidatePathAndParent(delta.NewPath);
            break;

          case FileSystemChangeType.DELETED:
            myAssemblyInfoCache.InvalidatePathAndParent(delta.OldPath);
            break;

          case FileSystemChangeType.RENAMED:
            // Only the old location and its parent are dropped; the new location is not touched.
            myAssemblyInfoCache.InvalidatePathAndParent(delta.OldPath);
            break;

          case FileSystemChangeType.SUBTREE_CHANGED:
            myAssemblyInfoCache.ResetRecursively(delta.OldPath.UpperCanonicalPath);
            break;

          case FileSystemChangeType.CHANGED:
            myAssemblyInfoCache.InvalidatePathAndParent(delta.OldPath);
            myAssemblyInfoCache.InvalidatePathAndParent(delta.NewPath);
            break;

          case FileSystemChangeType.UNKNOWN:
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }
  }
}
