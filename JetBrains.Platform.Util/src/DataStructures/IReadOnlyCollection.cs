/*
 * Read-only collection contract: element count, membership test and enumeration.
 */
using System.Collections.Generic;

namespace JetBrains.dataStructures
{
  public interface IReadOnlyCollection<T> : IEnumerable<T>
  {
    int Count { get; }
    bool Contains(T value);
  }
}
