/*
 * Collects changes for a many-to-many LevelDB store in a native write batch and writes them all in
 * one call on Commit. The constructor creates the batch, Clear empties it, and disposal destroys
 * it, either directly or through the lifetime it was given. Commit and Rollback share one finished
 * flag, so only the first of these two calls is allowed and any later call throws.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  internal class ManyToManyDbTransaction<TA, TB, TACol, TBCol> : SafeDisposable,
                                                                 IManyToManyDbTransaction<TA, TB, TACol, TBCol>
    where TACol : ICollection<TA>
    where TBCol : ICollection<TB>
  {
    private readonly PersistentManyToManyDb<TA, TB, TACol, TBCol> myDb;
    private readonly IntPtr myTransactionPtr;
    private bool myTransactionFinished;

    /// <summary>
    /// Runs once per closed generic type, before the first batch is created, so the native interop
    /// is ready before any LevelDB call.
    /// </summary>
    static ManyToManyDbTransaction()
    {
      LevelDbInterop.InitIfNecessary();
    }

    public ManyToManyDbTransaction(PersistentManyToManyDb<TA, TB, TACol, TBCol> db, Lifetime lifetime = null)
    {
      myDb = db;
      myTransactionPtr = LevelDbInterop.leveldb_writebatch_create();
      if (lifetime != null)
        lifetime.AddAction(Dispose);
    }


    public void Clear()
    {
      LevelDbInterop.leveldb_writebatch_clear(myTransactionPtr);
    }

    protected override void DisposeUnmanagedResources()
    {
      LevelDbInterop.leveldb_writebatch_destroy(myTransactionPtr);
    }

    public void Commit()
    {
      if (myTransactionFinished)
        throw new InvalidOperationException("Transaction is already finished");
      unsafe
      {
        byte* err = null;
        LevelDbInterop.leveldb_write(myDb.DbPtr, myDb.WriteOptionsPtr, myTransactionPtr, &err);
        // The flag is set before the error check, so a failed write still counts as finished and a
        // retry of Commit throws instead of rewriting the batch.
        myTransactionFinished = true;
        PersistentDBHelpers.ThrowDBExceptionIfNeccessary(&err, null);
      }
    }

    public void Rollback()
    {
      if (myTransactionFinished)
        throw new InvalidOperationException("Transaction is already finished");
      // Rollback only marks the transaction as finished; the queued entries stay in the batch
      // until disposal destroys it.
      myTransactionFinished = true;
    }
  }
}
