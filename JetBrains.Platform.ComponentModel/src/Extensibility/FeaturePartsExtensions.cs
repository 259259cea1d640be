/*
 * Drops components that are overridden by a subclass among their peers. The two list filters
 * remove any item whose runtime type, or its factory's type, has a strict subclass elsewhere in
 * the list. The factory filter orders factories by inheritance and creates parts from them. Once a
 * derived factory has produced a part, its base factories are suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Application.Extensibility
{
  public static class FeaturePartsExtensions
  {
    /// <summary>
    /// An item is kept only if no other item's runtime type strictly derives from its type, found
    /// by a quadratic scan. IsSubclassOf is strict, so two items of the same type both survive. For
    /// example, [Base, Derived, Other] yields Derived and Other. Results are yielded lazily as the
    /// caller enumerates.
    /// </summary>
    public static IEnumerable<TFeaturePart> FilterOverriddenComponents<TFeaturePart>(
      this IList<TFeaturePart> components) where TFeaturePart : class
    {
      for (var index = 0; index < components.Count; index++)
      {
        bool isOverriden = false;
        Type currentType = components[index].GetType();
        for (var j = 0; j < components.Count; j++)
        {
          if (index != j && components[j].GetType().IsSubclassOf(currentType))
          {
            isOverriden = true;
            break;
          }
        }
        if (isOverriden)
        {
          continue;
        }

        yield return components[index];
      }
    }

    /// <summary>
    /// Same check as above, but on the types of the objects returned by getFactory. It is called
    /// for every pair, so it should be cheap and return consistent results.
    /// </summary>
    public static IEnumerable<TObj> FilterOverriddenComponents<TObj, TFactory>(
      this IList<TObj> components, Func<TObj, TFactory> getFactory)
      where TObj : class where TFactory : class
    {
      for (var index = 0; index < components.Count; index++)
      {
        var overriden = false;
        Type currentType = getFactory(components[index]).GetType();
        for (var j = 0; j < components.Count; j++)
        {
          if (index != j && getFactory(components[j]).GetType().IsSubclassOf(currentType))
          {
            overriden = true;
            break;
          }
        }
        if (overriden)
          continue;

        yield return components[index];
      }
    }

    public static IEnumerable<TResultPart> FilterFactoryPattern<TFeatureFactory, TResultPart>(
      this IEnumerable<TFeatureFactory> componentsEnumerable, Func<TFeatureFactory, TResultPart> creator)
      where TFeatureFactory : class
      where TResultPart : class
    {
      // The sequence is materialized once because it is read twice, by the map and by the sort.
      var cachedFactories = componentsEnumerable.ToList();

      // Add throws if two factories share a runtime type, so each concrete factory type must occur
      // only once.
      var typeToFactoryMap = new Dictionary<Type, TFeatureFactory>();
      foreach (var factory in cachedFactories)
        typeToFactoryMap.Add(factory.GetType(), factory);

      var processedFeatures = new HashSet<TFeatureFactory>();
      // TestInherits gives the pairwise order, and the skip check below expects a derived factory
      // to come before its bases.
      var sorted = SortUtil.TopoSort(cachedFactories, (f1, f2) => TestInherits(f1, f2, typeToFactoryMap));
      foreach (var factory in sorted)
      {
        if (processedFeatures.Contains(factory)) // Derived factory processed AND IMPLEMENTATIONS created
          continue;                            // independently of base factory

        var impl = creator(factory);

        // Not null - creator found suitable implementation for current bundle
        if (impl != null)
          yield return impl;
        else
          continue; // Creator can't find implementation for bundle, so we can't mark implementation as overriden

        // The walk starts at the factory's own type, so it marks that factory too. With D : B, a
        // part produced by D marks D and B, and B is then skipped.
        var type = factory.GetType();
        while (type != null)
        {
          TFeatureFactory baseFactory;
          if (typeToFactoryMap.TryGetValue(type, out baseFactory))
            processedFeatures.Add(baseFactory); // Mark all derived factory base factories as already processed
          type = type.BaseType;
        }
      }
    }

    /// <summary>
    /// Returns 0 for the same instance and -1 when f2 is registered for one of f1's base types. It
    /// returns 1 for the reverse case and null when neither derives from the other.
    /// </summary>
    private static int? TestInherits<TFeatureFacotry>(TFeatureFacotry f1, TFeatureFacotry f2,
      Dictionary<Type, TFeatureFacotry> map) where TFeatureFacotry : class
    {
      if (f1 == f2)
        return 0;

      for (var type = f1.GetType().BaseType; type != null; type = type.BaseType)
      {
        TFeatureFacotry factory;
        if (map.TryGetValue(type, out factory) && factory == f2)
          return -1;
      }

      for (var type = f2.GetType().BaseType; type != null; type = type.BaseType)
      {
        TFeatureFacotry factory;
        if (map.TryGetValue(type, out factory) && factory == f1)
          return 1;
      }
      return null;
    }
  }
}
