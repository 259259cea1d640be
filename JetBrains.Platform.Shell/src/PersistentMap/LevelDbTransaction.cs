/*
 * Buffers deletions in a native LevelDB write batch and applies them to the owning database in one
 * write. Removals queue into the batch; Commit writes it using the database's handle and write
 * options, and Rollback empties it. Either one ends the transaction, after which removing,
 * clearing, committing or rolling back throws. Disposing, directly or when the optional lifetime
 * ends, commits an unfinished batch before freeing it.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;
namespace JetBrains.Application.PersistentMap
{
  internal class LevelDbTransaction : SafeDisposable, IKeyValueDbTransaction
  {
    static LevelDbTransaction()
    {
      LevelDbInterop.InitIfNecessary();
    }

    readonly KeyValueLevelDbImpl myDb;
    readonly IntPtr myTransactionPtr;
    /// <summary>
    /// Set by Commit or Rollback; once true, RemoveByInternalRepresentation, Clear, Commit and
    /// Rollback throw.
    /// </summary>
    bool myTransactionFinished;

    public LevelDbTransaction(KeyValueLevelDbImpl db, JetBrains.DataFlow.Lifetime lifetime = null)
    {
      myDb = db;
      if (myDb == null)
      {
        throw new ArgumentNullException("db");
      }
      myTransactionPtr = LevelDbInterop.leveldb_writebatch_create();
      if (lifetime != null)
      {
        lifetime.AddAction(base.Dispose);
      }
    }

    public unsafe void RemoveByInternalRepresentation(object internalRepresentation)
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      // The internal form is a pair of a pointer to the key bytes and the key length in bytes, so
      // a 4-byte key at address p arrives as (p, 4).
      if (internalRepresentation.GetType() != typeof(KeyValuePair<IntPtr, int>))
      {
        throw new ArgumentException("LevelDB transaction can execute internal remove only with IntPtr as arguments");
      }
      var pair = (KeyValuePair<IntPtr, int>)internalRepresentation;
      if (pair.Key == IntPtr.Zero || pair.Value <= 0)
      {
        throw new ArgumentException("Illegal pair:" + pair.ToString());
      }
      else
      {
        LevelDbInterop.leveldb_writebatch_delete(myTransactionPtr, (byte*)pair.Key.ToPointer(), new IntPtr(pair.Value));
      }
    }

    public void Clear()
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      LevelDbInterop.leveldb_writebatch_clear(myTransactionPtr);
    }

    #region IKeyValueDbTransaction Members

    public IKeyValueDb GetDb()
    {
      return myDb;
    }

    /// <summary>
    /// Disposing commits rather than discards, so callers must call Rollback first to drop pending
    /// removals.
    /// </summary>
    protected override void DisposeUnmanagedResources()
    {
      if (!myTransactionFinished)
      {
        Commit();
      }
      LevelDbInterop.leveldb_writebatch_destroy(myTransactionPtr);
    }

    public unsafe void Commit()
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      byte *errorPtr = null;
      LevelDbInterop.leveldb_write(myDb.DbPtr, myDb.WriteOptionsPtr, myTransactionPtr, &errorPtr);
      // Marked finished before the error check, so a failed write still ends the transaction and
      // disposal does not try the write again.
      myTransactionFinished = true;
      PersistentDBHelpers.ThrowDBExceptionIfNeccessary(&errorPtr, null);
    }

    public void Rollback()
    {
      if (myTransactionFinished)
      {
        throw new InvalidOperationException("Transaction is already finished");
      }
      Clear();
      myTransactionFinished = true;
    }
    #endregion
  }
}
