/*
 * Treats two references of a class type as equal only when they are the same object, and hashes by
 * identity while ignoring any override, so distinct objects that Equals would call equal stay
 * separate as dictionary or set keys.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JetBrains.Util
{
  /// <summary>
  /// Equality comparer based on <see cref="RuntimeHelpers.Equals"/> and <see cref="RuntimeHelpers.GetHashCode"/>.
  /// </summary>
  public class SystemObjectEqualityComparer<T> : IEqualityComparer<T>, IEqualityComparer where T : class
  {
    /// <summary>
    /// The comparer holds no state, so one shared instance serves every use.
    /// </summary>
    public static readonly SystemObjectEqualityComparer<T> Instance = new SystemObjectEqualityComparer<T>();

    bool IEqualityComparer.Equals(object x, object y)
    {
      return RuntimeHelpers.Equals(x, y);
    }

    int IEqualityComparer.GetHashCode(object obj)
    {
      return RuntimeHelpers.GetHashCode(obj);
    }

    bool IEqualityComparer<T>.Equals(T x, T y)
    {
      return RuntimeHelpers.Equals(x, y);
    }

    int IEqualityComparer<T>.GetHashCode(T obj)
    {
      return RuntimeHelpers.GetHashCode(obj);
    }
  }
}
