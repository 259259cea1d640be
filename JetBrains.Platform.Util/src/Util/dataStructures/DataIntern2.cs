/*
 * Interns objects so equal values share one reference: Intern returns the first stored object
 * equal to its argument, storing the argument if none exists, and returns null for null. Intern
 * and Compact lock the same instance, so they never overlap.
 */
namespace JetBrains.Util.DataStructures
{
  using System.Collections.Generic;

  public class DataIntern2<T>
    where T : class
  {
    private readonly CompactMap<T, T> myIntern;

    public DataIntern2()
    {
      myIntern = new CompactMap<T, T>();
    }

    public DataIntern2(int capacity)
    {
      myIntern = new CompactMap<T, T>(capacity);
    }

    public DataIntern2(IEqualityComparer<T> comparer)
    {
      myIntern = new CompactMap<T, T>(comparer);
    }

    public T Intern(T data)
    {
      if (null == data)
        return null;
      T cur;
      lock (this)
      {
        if (myIntern.TryGetValue(data, out cur))
          return cur;
        myIntern[data] = data;
        return data;
      }
    }

    /// <summary>
    /// Taken under the same lock as Intern.
    /// </summary>
    public void Compact()
    {
      lock (this)
      {
        myIntern.Compact();
      }
    }
  }
}
