/*
 * Buffers writes to a key-value db in one shared transaction per db, and swaps that transaction
 * out for a fresh one when the count of queued operations reaches the batch size or on each timer
 * tick. GetInstance keeps at most one instance per db in a static map for as long as the db's
 * lifetime lasts. Add and Remove queue into the current transaction under a lock. A flush starts a
 * new transaction from the db and disposes the old one on a dedicated dispatcher thread, so every
 * swapped-out transaction is disposed on that one thread. Flush blocks until that disposal has
 * run; the timer and batch-size paths return without waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.Application.PersistentMap
{
  /// <summary>
  /// This transaction wrapper commits current transaction with specified frequency (by timer, and when transaction reaches specified max batch size). 
  /// It's useful for working with persistent map in concurrent scenarios, since persistent map currently does not support concurrent write access.
  /// Please note, that you shouldn't manually close or commit transaction after you've got one.
  /// </summary>
  public class PeriodicallyCommitTransaction: SafeDisposable, IKeyValueDbTransaction
  {
    public const long DefaultTimeInMillis = 2000;
    public const int DefaultBatchSize = 100;

    private readonly int myMaxBatchSize;
    private readonly IKeyValueDb myDb;

    /// <summary>
    /// Guards myCurrentTransaction and the swap of it; myCurrentBatchSize is also changed with
    /// Interlocked outside this lock.
    /// </summary>
    private readonly object myLock = new object();
    private int myCurrentBatchSize;
    private IKeyValueDbTransaction myCurrentTransaction;
    private readonly Timer myTimer;
    private readonly JetDispatcher myDispatcher;
    /// <summary>
    /// Shared by all instances and keyed by db, so each db has at most one buffered transaction at
    /// a time.
    /// </summary>
    private static volatile IDictionary<IKeyValueDb, IKeyValueDbTransaction> _transactionMap = new ConcurrentDictionary<IKeyValueDb, IKeyValueDbTransaction>();

    private PeriodicallyCommitTransaction(IKeyValueDb db, int maxBatchSize, long timeInMillis, Lifetime lifetime)
    {
      myMaxBatchSize = maxBatchSize;
      myDb = db;
      myCurrentTransaction = myDb.StartTransaction();
      // The timer fires every timeInMillis and flushes whatever has been queued; exceptions are
      // logged because a throw on a timer thread would otherwise be lost.
      myTimer = new Timer(
        _ =>
          {
            try
            {
              FlushInternal(false);
            }
            catch (Exception ex)
            {
              ex.LogException();
            }
          },
        null,
        timeInMillis,
        timeInMillis
      );
      // The dispatcher thread is tied to the db's lifetime, and every disposal of a completed
      // transaction is queued to it.
      myDispatcher = JetDispatcher.CreateDispatcherThread(lifetime, "PeriodicallyCommitTransactionExecuter");
    }

    /// <summary>
    /// Creates periodically commit transaction using specified parameters.
    /// If transaction for this db was already created, returns it instead and ignore other parameters.
    /// </summary>
    /// <param name="db">Db, which transaction is cached.</param>
    /// <param name="batchsize">Max batch size.</param>
    /// <param name="timeInMillis">Period of corresponding timer.</param>
    public static IKeyValueDbTransaction GetInstance(IKeyValueDb db, int batchsize = DefaultBatchSize, long timeInMillis = DefaultTimeInMillis)
    {
      if (db == null) throw new ArgumentNullException("db");
      IKeyValueDbTransaction res;
      // Fast path without the lock; on a miss the lookup is repeated under the lock so two racing
      // callers cannot both create an instance.
      if (_transactionMap.TryGetValue(db, out res)) return res;
      lock (_transactionMap)
        if (!_transactionMap.TryGetValue(db, out res))
        {
          // The arguments are checked only when a new instance is created; when an instance
          // already exists they are ignored.
          if (batchsize<=0) throw new ArgumentException("batch size must be positive:"+batchsize);
          if (timeInMillis <= 0) throw new ArgumentException("timeInMillis must be positive:"+timeInMillis);
          if (db.IsSnapshot) throw new ArgumentException("db mustn't be snapshot:"+ db);
          // The opening action creates and registers the instance; the closing action, run when
          // the db's lifetime ends, disposes it and removes the map entry, so a later call creates
          // a new one.
          db.Lifetime.AddBracket(() =>
            {
              res = new PeriodicallyCommitTransaction(db, batchsize, timeInMillis, db.Lifetime);
              _transactionMap[db] = res;
            },
            () =>
            {
              res.Dispose();
              _transactionMap.Remove(db);
            }
            );
        }
      return res;
    }

    public void Add<TKey, TValue>(IPersistentSortedMap<TKey, TValue> map, TKey key, TValue value)
    {
      lock(myLock)
        myCurrentTransaction.Add(map, key, value);
      // The counter is incremented outside the lock, so several threads can pass the threshold at
      // once; FlushInternal checks the count again under the lock, so only the first caller swaps
      // the transaction.
      if (Interlocked.Increment(ref myCurrentBatchSize) >= myMaxBatchSize)
        FlushInternal(true);
    }

    public void Remove<TKey, TValue>(IPersistentSortedMap<TKey, TValue> map, TKey key)
    {
      lock (myLock)
        myCurrentTransaction.Remove(map, key);
      if (Interlocked.Increment(ref myCurrentBatchSize) >= myMaxBatchSize)
        FlushInternal(true);
    }

    public void Remove<TKey>(ICollection<TKey> collection, TKey key)
    {
      lock (myLock)
        myCurrentTransaction.Remove(collection, key);
      if (Interlocked.Increment(ref myCurrentBatchSize) >= myMaxBatchSize)
        FlushInternal(true);
    }

    public void RemoveByInternalRepresentation(object internalRepresentation)
    {
      lock (myLock)
        myCurrentTransaction.RemoveByInternalRepresentation(internalRepresentation);
      if (Interlocked.Increment(ref myCurrentBatchSize) >= myMaxBatchSize)
        FlushInternal(true);
    }

    public void Clear()
    {
      lock(myLock)
      {
        myCurrentTransaction.Clear();
        // The count is reset under the same lock as the Clear call, so a flush cannot see a
        // cleared transaction with a stale count.
        Interlocked.Exchange(ref myCurrentBatchSize, 0);
      }
    }

    public IKeyValueDb GetDb()
    {
      return myDb;
    }

    public void Commit()
    {
      Flush();
    }

    public void Rollback()
    {
      Clear();
    }

    private void FlushInternal(bool checkMaxBatchSize)
    {
      lock(myLock)
      {
        if (myCurrentTransaction==null) return;
        // With a batch size of 100, a batch-size call returns early until 100 operations are
        // queued, while a timer call (checkMaxBatchSize false) flushes anything from 1 upward and
        // skips only when nothing is queued.
        if (myCurrentBatchSize < (checkMaxBatchSize ? myMaxBatchSize : 1)) return;
        var curTransaction = myCurrentTransaction;
        // The new transaction is installed before the old one is handed off, so writers that take
        // the lock next queue into the fresh batch.
        myCurrentTransaction = myDb.StartTransaction();
        var size = Interlocked.Exchange(ref myCurrentBatchSize, 0);
        myDispatcher.BeginInvoke("[PeriodicallyCommitTransaction] FlushInternal, size="+ size+", thread="+ Thread.CurrentThread.ToThreadString(), curTransaction.Dispose);
      }
    }

    public void Flush()
    {
      // A one-count barrier that lets this thread wait until the dispatcher has disposed the
      // swapped-out transaction.
      var sync = new JetBarrier(1, EmptyAction.Instance);
      lock(myLock)
      {
        if (myCurrentTransaction == null) return;
        var curTransaction = myCurrentTransaction;
        myCurrentTransaction = myDb.StartTransaction();
        var size = Interlocked.Exchange(ref myCurrentBatchSize, 0);
        myDispatcher.BeginInvoke("[PeriodicallyCommitTransaction] Flush, size="+ size +", thread="+ Thread.CurrentThread.ToThreadString(), ()=>
          {
            try
            {
              curTransaction.Dispose();
            }
            finally
            {
              // Signalled in finally, so a failing Dispose still releases the waiting caller
              // instead of blocking it forever.
              sync.Signal(false, 1, null, -1);
            }
          });
      }
      // Blocks with no timeout; this is reached only after a hand-off, because the null check
      // above returns before anything is queued.
      sync.Wait(-1);
    }

    protected override void DisposeUnmanagedResources()
    {
      lock (myLock)
      {
        // The timer is stopped first, so no timer flush can start once disposal begins.
        myTimer.Dispose();
        if (myCurrentTransaction == null) return;
        // Invoke runs synchronously on the dispatcher thread, so the last transaction is disposed
        // there like the others, and the field is set to null so later flushes return early.
        myDispatcher.Invoke("[PeriodicallyCommitTransaction] DisposeUnmanagedResources, size="+ myCurrentBatchSize +", thread="+ Thread.CurrentThread.ToThreadString(), () =>
          {
            myCurrentTransaction.Dispose();
            myCurrentTransaction = null;
            myCurrentBatchSize = 0;
          });
      }
    }

    protected override bool WarnOnSecondDispose
    {
      // A second disposal is expected here (for example, from the lifetime bracket and from a
      // direct Dispose call), so it produces no warning.
      get { return false; }
    }
  }
}
