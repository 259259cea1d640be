/*
 * Enumerable sequence contract that also exposes its element count directly.
 */
using System.Collections.Generic;
using JetBrains.dataStructures;

namespace JetBrains.Util.Collections
{
  public interface ICountable<T> : IEnumerable<T>
  {
    int Count { get; }
  }
}
