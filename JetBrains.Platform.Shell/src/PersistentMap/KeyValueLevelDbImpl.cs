/*
 * Wraps a native LevelDB database, reached through LevelDbInterop, as an IKeyValueDb that holds
 * its handles as raw pointers. The public constructor calls InitPtrs and ties Dispose to the given
 * Lifetime. OpenSnapshot builds a second instance that shares the database and options pointers,
 * but it owns fresh read options bound to a new native snapshot and has no write options. Status
 * reports Closed when DbPtr is zero and Corrupted when the native background error count passes
 * CritialErrorCount.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal unsafe partial class KeyValueLevelDbImpl : SafeDisposable, IKeyValueDb
  {
    /// <summary>
    /// Status turns Corrupted only when the count exceeds this value, so 10 errors still report
    /// Ready and 11 report Corrupted.
    /// </summary>
    public const int CritialErrorCount = 10;

    private readonly string myDbDir;
    internal IntPtr OptionsPtr;
    internal IntPtr ReadOptionsPtr;
    internal IntPtr WriteOptionsPtr;
    internal IntPtr SnapshotPtr;
    internal IntPtr DbPtr;

    #region Implementation of IKeyValueDb

    public string DbDir
    {
      get { return myDbDir; }
    }

    public Lifetime Lifetime { get; private set; }
    public bool RemoveOnClose { get; set; }

    #endregion

    internal KeyValueLevelDbImpl(string dbDir, [NotNull] Lifetime lifetime)
    {
      myDbDir = dbDir;
      Lifetime = lifetime;
      InitPtrs();
      lifetime.AddAction(Dispose);
    }

    /// <summary>
    /// A snapshot instance borrows DbPtr and OptionsPtr from its parent. This constructor sets no
    /// Lifetime and registers no Dispose action.
    /// </summary>
    private KeyValueLevelDbImpl(KeyValueLevelDbImpl map, IntPtr snapshotPtr)
    {
      DbPtr = map.DbPtr;
      myDbDir = map.DbDir;
      OptionsPtr = map.OptionsPtr;
      ReadOptionsPtr = LevelDbInterop.leveldb_readoptions_create();
      SnapshotPtr = snapshotPtr;
      // Binding the snapshot to the read options makes every read through this instance see the
      // database as it was when the snapshot was created.
      LevelDbInterop.leveldb_readoptions_set_snapshot(ReadOptionsPtr, snapshotPtr);
      WriteOptionsPtr = IntPtr.Zero;
    }

    #region Implementation of IKeyValueDb

    public KeyValueDbStatus Status
    {
      get
      {
        if (DbPtr != IntPtr.Zero)
        {
          try
          {
            int count = LevelDbInterop.leveldb_bgerrcount(DbPtr);
            if (count > CritialErrorCount)
            {
              return KeyValueDbStatus.Corrupted;
            }
          }
          catch (Exception e)
          {
            // If the error-count query fails, the exception is logged and the database still
            // reports Ready.
            Logger.LogMessage(LoggingLevel.CRITICAL, e.ToString());
          }
          return KeyValueDbStatus.Ready;
        }
        return KeyValueDbStatus.Closed;
      }
    }

    public IKeyValueDb OpenSnapshot()
    {
      return new KeyValueLevelDbImpl(this, LevelDbInterop.leveldb_create_snapshot(DbPtr));
    }

    public IKeyValueDbTransaction StartTransaction(Lifetime lifetime = null)
    {
      return new LevelDbTransaction(this, lifetime);
    }

    public bool IsSnapshot
    {
      get { return SnapshotPtr.ToPointer() != null; }
    }

    #region Overrides of SafeDisposable

    protected override bool WarnOnSecondDispose
    {
      get { return false; }
    }


    #endregion

    #region Overrides of SafeDisposable

    private void DestroyReadOptions()
    {
      LevelDbInterop.leveldb_readoptions_destroy(ReadOptionsPtr);
    }

    private void DestroyWriteOptions()
    {
      LevelDbInterop.leveldb_writeoptions_destroy(WriteOptionsPtr);
    }

    private void ReleaseSnapshot()
    {
      LevelDbInterop.leveldb_release_snapshot(DbPtr, SnapshotPtr);
    }

    private void CloseDb()
    {
      LevelDbInterop.leveldb_close(DbPtr);
    }

    private void DestroyOptions()
    {
      LevelDbInterop.leveldb_options_destroy(OptionsPtr);
    }

    #endregion

    #endregion
  }
}
