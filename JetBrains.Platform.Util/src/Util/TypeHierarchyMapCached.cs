/*
 * Remembers each lookup result per queried type on top of TypeHierarchyMap, with one cache for
 * elements and one for registered types. Any Add or Remove clears both caches, because a new or
 * removed registration can change the answer for any type. Only non-null results are cached, so a
 * miss is searched again on each call.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util
{
  public class TypeHierarchyMapCached<TElement> : TypeHierarchyMap<TElement> where TElement : class
  {
    private readonly Dictionary<Type, TElement> myElementCache = new Dictionary<Type, TElement>();
    private readonly Dictionary<Type, Type> myTypeCache = new Dictionary<Type, Type>();

    public override void Add(Type type, TElement element)
    {
      base.Add(type, element);

      myElementCache.Clear();
      myTypeCache.Clear();
    }

    public override void Remove(Type type)
    {
      base.Remove(type);

      myElementCache.Clear();
      myTypeCache.Clear();
    }


    public override Type GetRegisteredType(Type type)
    {
      Type typ;
      if (myTypeCache.TryGetValue(type, out typ))
        return typ;

      typ = base.GetRegisteredType(type);

      if (typ != null)
        myTypeCache.Add(type, typ);
      return typ;
    }

    protected override TElement GetElement(Type type)
    {
      TElement typ;
      if (myElementCache.TryGetValue(type, out typ))
        return typ;

      typ = base.GetElement(type);

      if (typ != null)
        myElementCache.Add(type, typ);
      return typ;
    }
  }
}
