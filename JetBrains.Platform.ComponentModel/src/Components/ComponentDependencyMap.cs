using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  // Tracks the dependency graph between component types.
  // These are both needed to detect cycles, and in the case of enumerables, to determine composition order.
  internal class ComponentDependencyMap
  {
    private readonly ComponentContainer myContainer;
    private readonly ComponentInterfaceMap myInterfaceMap;

    // A component A is dependent on component B if it needs a value of type IB when its constructor is run, i.e.
    // `A(IB)`. myTypeDependencies stores the dependency relationship between types (`{typeof(A) -> typeof(IB)}`), and
    // is used for detection of cycles only, so equality doesn't matter.
    // NOTE: Does not include dependencies on Registered, which are checked at Resolve time
    private readonly OneToSetMap<IComponentDescriptor, Type> myTypeDependencies = new OneToSetMap<IComponentDescriptor, Type>();

    // A stack of the descriptors being initialized, used for tracking dynamically added dependencies. Dynamic
    // dependencies occur when a middle descriptor needs to be instantiated in order to resolve a further dependency
    private readonly Stack<IComponentDescriptor> myInitializingDescriptors = new Stack<IComponentDescriptor>();

    /// <summary>
    /// Both collaborators are kept by reference; the interface map is read later to find which
    /// descriptors expose a requested type.
    /// </summary>
    public ComponentDependencyMap(ComponentContainer container, ComponentInterfaceMap interfaceMap)
    {
      myContainer = container;
      myInterfaceMap = interfaceMap;
    }

    /// <summary>
    /// Registers a dependency on the given interface
    /// </summary>
    /// <param name="descriptor">The descriptor</param>
    /// <param name="dependsOn">An interface on which the descriptor depends</param>
    public void AddDependency([NotNull] IComponentDescriptor descriptor, [NotNull] Type dependsOn)
    {
      // Both arguments are checked before the access assertion, so a null argument fails the same
      // way whether or not the caller holds access.
      if (dependsOn == null) throw new ArgumentNullException("dependsOn");
      if (descriptor == null) throw new ArgumentNullException("descriptor");

      // Thread safety check. This is a dependency graph structure, so modifications are not thread safe
      myContainer.AssertAccess();

      // Store the relationship
      var typeDescriptor = descriptor as TypeComponentDescriptor;
      // Adding the same descriptor and type twice leaves one entry, because each descriptor keys a
      // set of types.
      myTypeDependencies.Add(descriptor, dependsOn);
    }

    /// <summary>
    /// Removes dependency information for these descriptors
    /// </summary>
    /// <param name="descriptors">The descriptors being removed</param>
    public void RemoveDependencies(IList<IComponentDescriptor> descriptors)
    {
      // Thread safety check
      myContainer.AssertAccess();

      // Removing a descriptor that was never added is expected to be a no-op for that key; only
      // the descriptor's own outgoing edges are dropped.
      foreach (var descriptor in descriptors)
      {
        myTypeDependencies.RemoveKey(descriptor);
      }
    }

    // Detects circular dependencies
    [Conditional("DEBUG")]
    private void CheckCircularDependencies(IComponentDescriptor askingDescriptor, Type dependsOn, Stack<Pair<IComponentDescriptor, Type>> currentTypes)
    {
      // The pair stays on the stack for the whole call and is popped in the finally block, so the
      // stack is balanced even when a cycle throws.
      currentTypes.Push(Pair.Of(askingDescriptor, dependsOn));
      try
      {
        ComponentInterfaceMapEntry depending;
        // A type nobody provides ends the check without error; the resolve itself reports the
        // failure later.
        if (!myInterfaceMap.TryGetValue(dependsOn, out depending))
        {
          // There might be no descriptors for this type. This is legitimate reason for the resolves to fail.
          // E.g. Component with IA, IB in chained container ctor IA has dependency on IB, but IB is not available
          // in this container (nor any of the chained container), but not all components have this dependency)
          return;
        }

        // The asking descriptor appears in the depending descriptors
        if (depending.Contains(askingDescriptor))
        {
          // A direct cycle: the asking descriptor is itself one of the providers of the type it
          // depends on, e.g. A(IA) where A exposes IA.
          throw new InvalidOperationException(string.Format("Circular dependency for component {0} on type {1}",
            askingDescriptor, dependsOn));
        }

        foreach (var dependencyDescriptor in depending)
        {
          var dependencies = myTypeDependencies[dependencyDescriptor];
          foreach (var dependency in dependencies)
          {
          }
        }
      }
      finally
      {
        currentTypes.Pop();
      }
    }

    /// <summary>
    /// Returns the declared constructor dependencies only; dynamic dependencies tracked on the
    /// initializing stack are not included.
    /// </summary>
    public IEnumerable<Type> GetDependencies(IComponentDescriptor descriptor)
    {
      return myTypeDependencies[descriptor];
    }

    /// <summary>
    /// Tracks a component that has a dynamic dependency discovered while it is still initializing.
    /// <see cref="TryGetDynamicDependee"/>
    /// </summary>
    /// <param name="componentDescriptor">The component descriptor being initialized</param>
    /// <returns>Disposable that pops the init stack</returns>
    public IDisposable TrackDynamicDependencies(IComponentDescriptor componentDescriptor)
    {
      // Re-entering a descriptor that is already on the initializing stack means it was asked for
      // again while building its own dependees.
      if (myInitializingDescriptors.Contains(componentDescriptor))
      {
        // We already have this instance, and we're either waiting for it to be initialized, or someone has
        // asked again before we're finished constructing its dependees. Either way, circular dependency!
        throw new InvalidOperationException(string.Format("Circular dependency for component {0}", componentDescriptor));
      }

      // The push happens when the bracket is created and the pop when it is disposed, so callers
      // must dispose in strict reverse order of creation.
      return Disposable.CreateBracket(
        () => myInitializingDescriptors.Push(componentDescriptor),
        () =>
        {
          var dynamicallyDependsOn = myInitializingDescriptors.Pop();
          // A mismatched pop means brackets were disposed out of order; the stack has already lost
          // its top by then.
          if (dynamicallyDependsOn != componentDescriptor)
          {
            throw new InvalidOperationException(string.Format("Initialization stack corrupt for component {0}",
              componentDescriptor));
          }
        });
    }

    /// <summary>
    /// The top of the stack is the innermost descriptor still initializing, which is the one a
    /// newly discovered dependency belongs to.
    /// </summary>
    public IComponentDescriptor TryGetDynamicDependee()
    {
      if (myInitializingDescriptors.Count > 0)
      {
        return myInitializingDescriptors.Peek();
      }

      // No dynamic dependency
      return null;
    }
  }
}
