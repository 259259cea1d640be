using System.Collections.Generic;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// Comparer for <see cref="ElementType"/>
  /// </summary>
  internal class ElementTypeComparer : IEqualityComparer<ElementType>
  {
    /// <summary>
    /// Determines whether the specified objects are equal.
    /// </summary>
    /// <param name="x">The first object to compare.</param>
    /// <param name="y">The second object to compare.</param>
    /// <returns>
    /// true if the specified objects are equal; otherwise, false.
    /// </returns>
    public bool Equals(ElementType x, ElementType y)
    {
      // Element types are compared by their underlying value.
      return x == y;
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <param name="obj">The obj.</param>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    /// </returns>
    public int GetHashCode(ElementType obj)
    {
      // Hashes the byte value directly. This gives the same hash as the default for the enum
      // without the boxing an enum hash would need.
      return ((byte)obj).GetHashCode();
    }
  }
}
