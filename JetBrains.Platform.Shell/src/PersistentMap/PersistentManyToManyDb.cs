/*
 * Stores a two-way many-to-many relation in LevelDB: each A maps to a collection of B, and each B
 * maps to a collection of A. Every mutating method reads the current collections through GetByA
 * and GetByB, changes both sides, and writes them through one ManyToManyDbTransaction, so the two
 * indexes are written in a single batch. Marshallers turn keys and collections into bytes, and the
 * diff functions decide which entries on the opposite side need an update. Native handles for the
 * db, its options and an optional snapshot are held as pointers; an instance with a snapshot
 * refuses to start transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.PersistentMap
{
  public partial class PersistentManyToManyDb<TA, TB, TACol, TBCol> : SafeDisposable,
                                                              IManyToManyDb<TA, TB, TACol, TBCol>
    where TACol : ICollection<TA>
    where TBCol : ICollection<TB>
  {
    private readonly string myDbDir;

    public string DbDir
    {
      get { return myDbDir; }
    }

    internal readonly IUnsafeMarshaller<TA> KeyMarshaller;
    internal readonly IUnsafeMarshaller<TB> ValueMarshaller;

    internal readonly IUnsafeMarshaller<TACol> KeyCollectionMarshaller;
    internal readonly IUnsafeMarshaller<TBCol> ValueCollectionMarshaller;

    /// <summary>
    /// Each diff returns the elements of the first collection that are missing from the second; the
    /// Put overloads use it to find which reverse entries gained or lost a member.
    /// </summary>
    internal readonly Func<TACol, TACol, IEnumerable<TA>> KeyCollectionDiff;
    internal readonly Func<TBCol, TBCol, IEnumerable<TB>> ValueCollectionDiff;

    /// <summary>
    /// Read by ManyToManyDbTransaction.Commit along with WriteOptionsPtr to write its batch to this
    /// database.
    /// </summary>
    internal IntPtr DbPtr;

    private IntPtr myOptionsPtr = System.IntPtr.Zero;
    private IntPtr myReadOptionsPtr = System.IntPtr.Zero;
    internal IntPtr WriteOptionsPtr = System.IntPtr.Zero;
    /// <summary>
    /// Non-zero means this instance reads from a snapshot, and StartTransaction rejects writes.
    /// </summary>
    private IntPtr mySnapshotPtr = System.IntPtr.Zero;

    /// <summary>
    /// Don't forget to close if Lifetime isn't specified. When finalized, it closes itself without committing any changes.
    /// </summary>
    /// <param name="dbDir"></param>
    /// <param name="keyMarshaller"></param>
    /// <param name="valueMarshaller"></param>
    /// <param name="keyCollectionMarshaller"></param>
    /// <param name="valueCollectionMarshaller"></param>
    /// <param name="keyCollectionDiff"></param>
    /// <param name="valueCollectionDiff"></param>
    /// <param name="lifetime"></param>
    public PersistentManyToManyDb([NotNull] string dbDir,
      [NotNull] IUnsafeMarshaller<TA> keyMarshaller,
      [NotNull] IUnsafeMarshaller<TB> valueMarshaller,
      [NotNull] IUnsafeMarshaller<TACol> keyCollectionMarshaller,
      [NotNull] IUnsafeMarshaller<TBCol> valueCollectionMarshaller,
      Func<TACol, TACol, IEnumerable<TA>> keyCollectionDiff = null,
      Func<TBCol, TBCol, IEnumerable<TB>> valueCollectionDiff = null,
      Lifetime lifetime = null)
    {
      myDbDir = dbDir;
      KeyMarshaller = keyMarshaller;
      ValueMarshaller = valueMarshaller;
      KeyCollectionMarshaller = keyCollectionMarshaller;
      ValueCollectionMarshaller = valueCollectionMarshaller;
      // The default diff scans x and keeps each element that y does not contain, e.g. x={1,2,3},
      // y={2} gives 1 and 3. Its cost depends on how fast Contains is on the collection type.
      KeyCollectionDiff = keyCollectionDiff ?? ((x, y) => x.Where(a => !y.Contains(a)));
      ValueCollectionDiff = valueCollectionDiff ?? ((x, y) => x.Where(a => !y.Contains(a)));

      InitPtrs();

      if (lifetime != null)
        lifetime.AddAction(Dispose);
    }

    public class DBException : Exception
    {
      public DBException(string str) : base(str)
      {
      }
    }

    /// <summary>
    /// The transaction is not tied to any lifetime unless one is passed, so callers own its
    /// disposal, as the using blocks below do.
    /// </summary>
    public IManyToManyDbTransaction<TA, TB, TACol, TBCol> StartTransaction(Lifetime lifetime = null)
    {
      if (mySnapshotPtr != IntPtr.Zero)
        throw new InvalidOperationException("Snapshot is read-only");
      return new ManyToManyDbTransaction<TA, TB, TACol, TBCol>(this, lifetime);
    }

    #region IManyToManyDB Members

    public void Add(TA a, TB b)
    {
      using (var trans = StartTransaction())
      {
        // Both sides are updated so the relation stays symmetric: b joins a's collection and a
        // joins b's collection, and both writes go into the same batch and are committed together.
        var bcoll = GetByA(a);
        bcoll.Add(b);
        trans.Put(a, bcoll);

        var acoll = GetByB(b);
        acoll.Add(a);
        trans.Put(acoll, b);

        trans.Commit();

        // The collections are disposed only after Commit, because the transaction may still need
        // them until the batch is written.
        acoll.DisposeIfNecessary();
        bcoll.DisposeIfNecessary();
      }
    }

    public void Remove(TA a, TB b)
    {
      using (var trans = StartTransaction())
      {
        var bcoll = GetByA(a);
        bcoll.Remove(b);
        trans.Put(a, bcoll);

        var acoll = GetByB(b);
        acoll.Remove(a);
        trans.Put(acoll, b);

        trans.Commit();

        acoll.DisposeIfNecessary();
        bcoll.DisposeIfNecessary();
      }
    }

    public void Put(TA a, TBCol bcoll)
    {
      // The old collection is read before the transaction starts, so the diffs below compare the
      // new value with what is stored now.
      var pastBcoll = GetByA(a);
      using (var trans = StartTransaction())
      {
        trans.Put(a, bcoll);
        // Example: old {b1,b2} and new {b2,b3}. This loop adds a to the A-collection of b3, the
        // next loop removes a from the A-collection of b1, and b2 is left untouched.
        foreach (var b in ValueCollectionDiff(bcoll, pastBcoll))
        {
          var acoll = GetByB(b);
          acoll.Add(a);
          trans.Put(acoll, b);
          acoll.DisposeIfNecessary();
        }
        foreach (var b in ValueCollectionDiff(pastBcoll, bcoll))
        {
          var acoll = GetByB(b);
          acoll.Remove(a);
          trans.Put(acoll, b);
          acoll.DisposeIfNecessary();
        }
        trans.Commit();
      }
      pastBcoll.DisposeIfNecessary();
    }

    public void Put(TACol acoll, TB b)
    {
      // Mirror of Put(a, bcoll) with the roles swapped: the B entry is replaced, and only the As
      // that were added or dropped have their B-collections changed.
      var pastAcoll = GetByB(b);
      using (var trans = StartTransaction())
      {
        trans.Put(acoll, b);
        foreach (var a in KeyCollectionDiff(acoll, pastAcoll))
        {
          var bcoll = GetByA(a);
          bcoll.Add(b);
          trans.Put(a, bcoll);
          bcoll.DisposeIfNecessary();
        }
        foreach (var a in KeyCollectionDiff(pastAcoll, acoll))
        {
          var bcoll = GetByA(a);
          bcoll.Remove(b);
          trans.Put(a, bcoll);
          bcoll.DisposeIfNecessary();
        }
        trans.Commit();
      }
      pastAcoll.DisposeIfNecessary();
    }

    public void RemoveByA(TA a)
    {
      using (var trans = StartTransaction())
      {
        // The A entry is removed as a whole, then a is removed from the collection of each B it
        // was linked to, so no B still points to a after Commit.
        trans.RemoveA(a);
        var bcoll = GetByA(a);
        foreach (var b in bcoll)
        {
          var acoll = GetByB(b);
          acoll.Remove(a);
          trans.Put(acoll, b);
          acoll.DisposeIfNecessary();
        }
        trans.Commit();
      }
    }

    public void RemoveByB(TB b)
    {
      using (var trans = StartTransaction())
      {
        // Mirror of RemoveByA: the B entry is dropped, and b is removed from the B-collection of
        // each A that listed it.
        trans.RemoveB(b);
        var acoll = GetByB(b);
        foreach (var a in acoll)
        {
          var bcoll = GetByA(a);
          bcoll.Remove(b);
          trans.Put(a, bcoll);
          bcoll.DisposeIfNecessary();
        }
        trans.Commit();
      }
    }

    //Indexer aliases for more consistent API with IPersistentSortedMap
    #region Indexer aliases

    TBCol IManyToManyDb<TA, TB, TACol, TBCol>.this[TA a]
    {
      get
      {
        var val = GetByA(a);
        // A null result from GetByA is reported as a missing key, which matches the
        // dictionary-style indexer.
        if (val == null) throw new KeyNotFoundException();
        return val;
      }
      // Assignment goes through Put, so the reverse side is updated too, not just the entry for a.
      set { Put(a, value); }
    }

    TACol IManyToManyDb<TA, TB, TACol, TBCol>.this[TB b]
    {
      get
      {
        var val = GetByB(b);
        if (val == null) throw new KeyNotFoundException();
        return val;
      }
      set { Put(value, b); }
    }

    #endregion

    #endregion

    /// <summary>
    /// Each helper below frees one native LevelDB handle held by this instance; none of them resets
    /// its pointer field, so each must run at most once per handle.
    /// </summary>
    private void ReleaseSnapshot()
    {
      LevelDbInterop.leveldb_release_snapshot(DbPtr, mySnapshotPtr);
    }

    private void CloseDb()
    {
      LevelDbInterop.leveldb_close(DbPtr);
    }

    private void DestroyOptions()
    {
      LevelDbInterop.leveldb_options_destroy(myOptionsPtr);
    }

    private void DestroyReadOptions()
    {
      LevelDbInterop.leveldb_readoptions_destroy(myReadOptionsPtr);
    }

    private void DestroyWriteOptions()
    {
      LevelDbInterop.leveldb_writeoptions_destroy(WriteOptionsPtr);
    }
  }
}
