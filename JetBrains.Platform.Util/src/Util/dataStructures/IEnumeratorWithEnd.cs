using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// An enumerator that tells whether its last MoveNext ran past the end.
  /// </summary>
  public interface IEnumeratorWithEnd<T> : IEnumerator<T>
  {
    bool AtEnd { get; }
  }
}
