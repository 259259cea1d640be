/*
 * Extension methods resolve components through IComponentContainer.ResolveDynamic and cast the
 * returned descriptor's Instance to the requested type. A null descriptor means nothing is
 * registered for the type, and each method handles that differently: GetComponents returns an
 * empty list, GetComponent throws InvalidOperationException, TryGetComponent returns null and
 * HasComponent returns false.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Components
{
  // Component container extensions, used with the new Lifetime-based interface.
  public static class ComponentContainerEx
  {
    // NOTE: Can't be null. Container will either return a descriptor with an empty list, or throw
    [NotNull]
    public static IEnumerable<TInterface> GetComponents<TInterface>(this IComponentContainer container)
    {
      // Resolves the enumerable type itself rather than TInterface, so the descriptor's Instance
      // is cast to IEnumerable<TInterface> instead of to a single component.
      var descriptor = container.ResolveDynamic(typeof (IEnumerable<TInterface>));
      if (descriptor == null)
      {
        return EmptyList<TInterface>.InstanceList;
      }

      return(IEnumerable<TInterface>)descriptor.Instance;
    }

    public static TInterface GetComponent<TInterface>(this IComponentContainer container) where TInterface : class
    {
      var descriptor = container.ResolveDynamic(typeof (TInterface));
      if (descriptor == null)
      {
        throw new InvalidOperationException(string.Format("Could not find the component {0} in the chain of component containers.", typeof (TInterface).Name));
      }

      return (TInterface) descriptor.Instance;
    }

    [CanBeNull]
    public static TInterface TryGetComponent<TInterface>(this IComponentContainer container) where TInterface : class
    {
      var descriptor = container.ResolveDynamic(typeof (TInterface));
      if (descriptor == null)
      {
        return null;
      }

      return (TInterface) descriptor.Instance;
    }

    public static bool HasComponent<TInterface>(this IComponentContainer container) where TInterface : class
    {
      var descriptor = container.ResolveDynamic(typeof (TInterface));
      return descriptor != null;
    }
  }
}
