/*
 * Maps registered types to elements and answers a lookup for any type with the entry registered
 * closest to it in its hierarchy. FindElement and FindRegisteredType use the same three-stage
 * search. First they walk the class chain, stopping at the first type from the
 * ReflectionExtensions.Mscorlib assembly. Next they check the registered interfaces of the queried
 * type. Last they walk the rest of the class chain from where the first walk stopped. The indexer
 * goes through the virtual GetElement, so a subclass can intercept every lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Reflection;

namespace JetBrains.Util
{
  public class TypeHierarchyMap<TElement>
    : IEnumerable<KeyValuePair<Type, TElement>>
    where TElement : class
  {
    /// <summary>
    /// Holds exact registrations only; Dictionary.Add makes a second Add of the same type throw.
    /// </summary>
    private readonly Dictionary<Type, TElement> myElements = new Dictionary<Type, TElement>();

    public TElement this[Type type]
    {
      get { return GetElement(type); }
    }

    public IEnumerator<KeyValuePair<Type, TElement>> GetEnumerator()
    {
      return myElements.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    private TElement FindElement(Type type)
    {
      Type currentType = type;
      for (; currentType != null; currentType = currentType.BaseType)
      {
        // Stops before framework types so that a registered interface wins over a registered
        // framework base such as object; currentType keeps pointing at that type for the final
        // loop.
        if (currentType.Assembly.Equals(ReflectionExtensions.Mscorlib))
          break;

        if (myElements.ContainsKey(currentType))
          return myElements[currentType];
      }

      var best = new Pair<Type, TElement>(null, null);
      foreach (var currentInterface in type.GetInterfaces())
      {
        if (myElements.ContainsKey(currentInterface))
          if (best.First == null || best.First.IsAssignableFrom(currentInterface))
            best = new Pair<Type, TElement>(currentInterface, myElements[currentInterface]);
      }

      if (best.First != null)
        return best.Second;

      // Resumes at the type where the first loop broke off; if that loop ran out to null, nothing
      // more is checked.
      for (; currentType != null; currentType = currentType.BaseType)
      {
        if (myElements.ContainsKey(currentType))
          return myElements[currentType];
      }

      return null;
    }

    /// <summary>
    /// Same search as FindElement, but returns the registered key instead of its element.
    /// </summary>
    private Type FindRegisteredType(Type type)
    {
      Type currentType = type;
      for (; currentType != null; currentType = currentType.BaseType)
      {
        if (currentType.Assembly.Equals(ReflectionExtensions.Mscorlib))
          break;
        if (myElements.ContainsKey(currentType))
          return currentType;
      }

      Type best = null;
      foreach (var currentInterface in type.GetInterfaces())
      {
        if (myElements.ContainsKey(currentInterface))
          if (best == null || best.IsAssignableFrom(currentInterface))
            best = currentInterface;
      }

      if (best != null)
        return best;

      for (; currentType != null; currentType = currentType.BaseType)
      {
        if (myElements.ContainsKey(currentType))
          return currentType;
      }

      return null;
    }

    public virtual void Add(Type type, TElement element)
    {
      myElements.Add(type, element);
    }

    public virtual void Remove(Type type)
    {
      myElements.Remove(type);
    }

    protected virtual TElement GetElement(Type type)
    {
      return FindElement(type);
    }

    public virtual Type GetRegisteredType(Type type)
    {
      return FindRegisteredType(type);
    }
  }
}
