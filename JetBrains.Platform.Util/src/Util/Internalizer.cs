/*
 * Returns the first stored instance for each equal value and adds unseen values; it has no
 * locking, and a null argument throws from Dictionary.
 */
namespace JetBrains.Util
{
  using System.Collections.Generic;

  public class Internalizer<T>
    where T : class
  {
    private readonly Dictionary<T, T> myDictionary = new Dictionary<T, T>();

    public T Intern(T t)
    {
      T res;
      if (myDictionary.TryGetValue(t, out res))
        return res;
      myDictionary.Add(t, t);
      return t;
    }
  }
}
