/*
 * Exposes the chunked hash set under a System.Collections.Generic name and adds no behavior of its
 * own. Every constructor hands its arguments unchanged to the matching ChunkHashSet constructor,
 * and the debugger shows Count and a flat item list through HashSetDebugView.
 */
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace System.Collections.Generic
{
  /// <summary>
  /// The platform's hash set, under the name the code uses: the chunked hash set of
  /// <see cref="ChunkHashSet{T}"/>.
  /// </summary>
  [DebuggerDisplay("Count = {Count}")]
  [DebuggerTypeProxy(typeof(HashSetDebugView<>))]
  public class JetHashSet<T> : ChunkHashSet<T>
  {
    public JetHashSet()
    {
    }

    public JetHashSet([NotNull] IEnumerable<T> enumerable) : base(enumerable)
    {
    }

    public JetHashSet([CanBeNull] IEqualityComparer<T> comparer) : base(comparer)
    {
    }

    public JetHashSet(int capacity) : base(capacity)
    {
    }

    public JetHashSet([NotNull] IEnumerable<T> enumerable, [CanBeNull] IEqualityComparer<T> comparer) : base(enumerable, comparer)
    {
    }

    /// <summary>
    /// This overload takes an ICollection rather than an IEnumerable, so a collection passed with a
    /// comparer binds here instead of to the overload above.
    /// </summary>
    public JetHashSet([NotNull] ICollection<T> collection, [CanBeNull] IEqualityComparer<T> comparer) : base(collection, comparer)
    {
    }

    public JetHashSet(int capacity, [CanBeNull] IEqualityComparer<T> comparer) : base(capacity, comparer)
    {
    }
  }
}
