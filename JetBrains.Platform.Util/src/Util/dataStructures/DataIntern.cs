/*
 * Wraps one ChunkHashSet so that Intern and Compact calls from several threads run one at a time
 * under a lock on this instance. A null value is returned as-is without taking the lock.
 */
namespace JetBrains.Util.DataStructures
{
  using System.Collections.Generic;

  public class DataIntern<T>
  {
    private readonly ChunkHashSet<T> myIntern;

    public DataIntern()
    {
      myIntern = new ChunkHashSet<T>();
    }

    public DataIntern(IEqualityComparer<T> comparer) :
      this(0, comparer)
    {
    }

    public DataIntern(int capacity, IEqualityComparer<T> comparer = null)
    {
      myIntern = new ChunkHashSet<T>(capacity, comparer);
    }

    public T Intern(T data)
    {
      if ((object) data == null)
        return data;
      T re;
      lock (this)
      {
        re = myIntern.Intern(data, null);
      }
      return re;
    }

    public void Compact()
    {
      lock (this)
      {
        myIntern.Compact();
      }
    }
  }
}
