/*
 * Hands out metadata readers for files and byte arrays, caching one reader per file path together
 * with the file's UTC modification time at the moment it was read. GetFromFile serializes work on
 * each path through a lock object kept per path, returns the cached reader while the timestamp
 * still matches, and otherwise parses the file and stores a new entry. Each hand-out raises the
 * entry's usage counter, and DisposeMetadataAccess lowers it. A timer removes entries that are
 * unused and idle, while readers built from memory are never cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Metadata.Access.ILReader
{
  public class ILReaderMetadataProvider : IMetadataProvider
  {
    /// <summary>
    /// One cached reader and the timestamp it was read at; UsageCounter counts hand-outs not yet
    /// returned, and LastAccessed uses local time, as ExpireCaches does.
    /// </summary>
    private class CacheEntry
    {
      public CacheEntry(DateTime fileModificationTime, ILReaderMetadataAccess metadata)
      {
        FileModificationTime = fileModificationTime;
        Metadata = metadata;
        UpdateLastAccessed();
        UsageCounter = 0;
      }

      public readonly DateTime FileModificationTime;
      public readonly ILReaderMetadataAccess Metadata;
      public DateTime LastAccessed;
      public int UsageCounter;

      public void UpdateLastAccessed()
      {
        LastAccessed = DateTime.Now;
      }
    }

    public static readonly IMetadataProvider Instance = new ILReaderMetadataProvider();

    private ILReaderMetadataProvider()
    {
      myExpirationTimer = new System.Threading.Timer(ExpireCaches, null, TimeSpan.Zero, ourCacheMetadataExpirationCheck);
    }

    readonly IDictionary<FileSystemPath, CacheEntry> myCache = new Dictionary<FileSystemPath, CacheEntry>();
    /// <summary>
    /// One lock object per path; entries are added but never removed, so the map holds every
    /// distinct path ever requested.
    /// </summary>
    readonly IDictionary<FileSystemPath, object> myPerFileLock = new Dictionary<FileSystemPath, object>();
    [UsedImplicitly]
    readonly System.Threading.Timer myExpirationTimer;

    /// <summary>
    /// An entry must be unused and idle longer than 20 seconds to expire; with a check every 5
    /// seconds, an idle entry goes after roughly 20 to 25 seconds.
    /// </summary>
    static readonly TimeSpan ourCacheMetadataEntryTtl = TimeSpan.FromSeconds(20);
    static readonly TimeSpan ourCacheMetadataExpirationCheck = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Same as GetFromFile, except that any exception is logged and null is returned instead.
    /// </summary>
    public IMetadataAccess TryGetFromFile(FileSystemPath fsp)
    {
      try
      {
        return GetFromFile(fsp);
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
        return null;
      }
    }

    public IMetadataAccess GetFromFile(FileSystemPath fsp)
    {
      try
      {
        var currentFileModificationTime = fsp.FileModificationTimeUtc;

        object fileLock;
        lock (myPerFileLock)
        {
          // memoize fileLock objects to guarantee, that each unique file will be accessed from memory once at a time
          if (!myPerFileLock.ContainsKey(fsp))
            myPerFileLock[fsp] = new object();
          fileLock = myPerFileLock[fsp];
        }

        // Only one thread per path parses at a time; myCache is locked separately and briefly, so
        // other paths are not blocked while a file is read.
        lock (fileLock)
        {
          CacheEntry cacheEntry;
          lock (myCache)
          {
            cacheEntry = myCache.ValueOrDefault(fsp);
            if (cacheEntry != null && cacheEntry.FileModificationTime == currentFileModificationTime)
            {
              cacheEntry.UsageCounter++;
              cacheEntry.UpdateLastAccessed();
              return cacheEntry.Metadata;
            }
          }

          // A stale entry is overwritten rather than disposed, since callers may still hold its
          // reader; DisposeMetadataAccess later ignores returns of it by comparing timestamps.
          if (cacheEntry == null || cacheEntry.FileModificationTime != currentFileModificationTime)
          {
            var reader = fsp.ReadStream(
              stream => new ILReaderMetadataAccess(stream, fsp, currentFileModificationTime));

            if (currentFileModificationTime != fsp.FileModificationTimeUtc)
            {
              // file changed since we read it's metadata
              // Resharper writes to this file and changes the timestamp, so we get
              // inconsistent information from the uncommitted transaction
              // we dispose metadata and will read fresh once we need it
              reader.DisposeMemory();
              throw new Exception("IlReader: file changed while reading metadata");
            }

            cacheEntry = new CacheEntry(currentFileModificationTime, reader);
            lock (myCache)
            {
              myCache[fsp] = cacheEntry;
            }
          }
          lock (myCache)
          {
            cacheEntry.UsageCounter++;
            cacheEntry.UpdateLastAccessed();
            return cacheEntry.Metadata;
          }
        }
      }
      catch (Exception e)
      {
        var exception = new Exception("Can't create metadata reader from " + fsp.Name, e);
        throw exception;
      }
    }

    /// <summary>
    /// Parses the bytes directly with no path and a minimum timestamp, without caching; errors are
    /// logged and null is returned.
    /// </summary>
    public IMetadataAccess TryGetFromMemory(byte[] data)
    {
      IMetadataAccess result = null;
      try
      {
        using (var stream = new MemoryStream(data))
        {
          result = new ILReaderMetadataAccess(stream, null, DateTime.MinValue);
        }
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(new Exception("Unable to creating metadata reader from memory", e));
      }
      return result;
    }

    /// <summary>
    /// Lowers the usage counter of the cached entry the reader came from. Readers without a path,
    /// paths no longer cached, and readers from an older timestamp are ignored. A counter that
    /// would go below zero is reset to zero and reported.
    /// </summary>
    public void DisposeMetadataAccess(IMetadataAccess access)
    {
      var im = access as ILReaderMetadataAccess;
      var key = im.ImageFile;
      if (key == null) return;
      lock (myCache)
      {
        var cacheEntry = myCache.ValueOrDefault(key);
        if (cacheEntry == null) return;
        if (cacheEntry.FileModificationTime != im.ImageFileTimestamp) return; // disposing old trash
        cacheEntry.UsageCounter--;
        if (cacheEntry.UsageCounter < 0)
        {
          cacheEntry.UsageCounter = 0; // safe fallback
          Logger.Fail("Metadata: usage counter < 0 for {0}", key);
        }
      }
    }

    /// <summary>
    /// Timer callback: disposes and removes each entry whose counter is zero or less and whose last
    /// access is older than the TTL; for example, an entry with counter 0 that was last accessed 21
    /// seconds ago is removed.
    /// </summary>
    void ExpireCaches(object state)
    {
      // no need to grab file lock as reference counter shows, that the item is not used (and even UsageCounter-- is atomic)
      lock (myCache)
      {
        var now = DateTime.Now;
        foreach (var pair in myCache.ToArray()) // copy to avoid modification collection
        {
          if (pair.Value.UsageCounter <= 0 && now - pair.Value.LastAccessed > ourCacheMetadataEntryTtl)
          {
            pair.Value.Metadata.DisposeMemory();
            myCache.Remove(pair.Key);
          }
        }
      }
    }

    public void ClearCache()
    {
      lock (myCache)
      {
        foreach (var pair in myCache)
        {
          pair.Value.Metadata.DisposeMemory();
        }
        myCache.Clear();
      }
    }

    public void DumpDebugInfo(TextWriter sw)
    {
      lock (myCache)
      {
        sw.WriteLine("CacheMetadataEntryTTL: {0}", ourCacheMetadataEntryTtl.TotalSeconds);
        sw.WriteLine("CacheMetadataExpirationCheck: {0}", ourCacheMetadataExpirationCheck.TotalSeconds);
        sw.WriteLine();

        foreach (var pair in myCache)
        {
          sw.WriteLine(" * {0}, {1}", pair.Key, pair.Value.FileModificationTime);
          sw.WriteLine("   LastAccess:{0} RefCount:{1}", pair.Value.LastAccessed, pair.Value.UsageCounter);
        }
      }
    }
  }
}
