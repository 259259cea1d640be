using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.Application
{
  /// <summary>
  /// Merges multiple IEnumerable of the same component into a single enumerable that fetches each item at request-time.
  /// </summary>
  /// <typeparam name="T">Component type</typeparam>
  internal class EnumerableComponentDescriptor<T> : ILocalObjectDescriptor, IEnumerable<T>
  {
    private readonly ComponentInterfaceMap myInterfaceMap;
    private bool myInitializationComplete;
    private readonly List<IEnumerable<T>> myEnumerables = new List<IEnumerable<T>>();

    /// <summary>
    /// dependee is accepted but not used here.
    /// </summary>
    public EnumerableComponentDescriptor(ComponentInterfaceMap interfaceMap, [CanBeNull] IComponentDescriptor dependee, IEnumerable<IComponentContainer> chainedContainers)
    {
      myInterfaceMap = interfaceMap;

      // Collect all enumerables of chained containers. We check all enumerables of this interface and at enumeration
      // time, merge results from sub-enumerables
      foreach (var container in chainedContainers)
      {
        // Each chained container contributes its own merged enumerable; containers with none are
        // skipped.
        var chainDescriptor = container.ResolveDynamic(typeof (IEnumerable<T>));
        if (chainDescriptor != null)
        {
          myEnumerables.Add((IEnumerable<T>) chainDescriptor.Instance);
        }
      }

      if (myInterfaceMap.TryGetValue(typeof(T), out var entry))
      {
        // NOTE: This is intentionally ignored. TLDR - Bad API design. We change the cardinality of the container depending on whether the declared type is IEnumerable<T> or T
        // It is possible for IEnumerable<T> to be declared with one implementation, and for T to be observed with
        // multiple (then the enumerable will throw upon construction), or alternatively, the inverse - IEnumerable observed
        // first, but resolved with multiple
      }
    }

    // This is needed to convince our chained containers that we're initialized, so they don't throw upon
    // dependency registration
    public object Instance
    {
      get
      {
        // Resolve each item in myEnumerables, so that we correctly determine
        // our chained containers' dependencies before the dependency analyzer checks
        if (!myInitializationComplete)
        {
          // Enumerating once forces every local and chained instance to be created.
          foreach (var _ in this)
          {
          }
          // Set only after a full pass; an exception mid-pass leaves it false, so the next access
          // retries.
          myInitializationComplete = true;
        }
        return this;
      }
    }

    /// <summary>
    /// Returns an enumerator that iterates through all components of interface <typeparamref name="T"/>.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
      ComponentInterfaceMapEntry entry;
      // Looked up on every enumeration, so descriptors added after construction are included.
      if (myInterfaceMap.TryGetValue(typeof(T), out entry))
      {
        // Local descriptors.
        foreach (var descriptor in entry)
        {
          // Local components come first, then chained containers in their given order.
          yield return (T) descriptor.Instance;
        }
      }

      // All chained enumerations.
      foreach (var enumerable in myEnumerables)
      {
        foreach (var instance in enumerable)
        {
          yield return instance;
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
