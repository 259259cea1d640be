/*
 * Creates one instance of every part type in a catalogue set that carries TAttribute and is
 * assignable to T, and exposes those instances as a live collection that can be sorted. As each
 * catalogue arrives, AddParts binds its matching parts, builds each one with its public
 * parameterless constructor, and records the type it came from. When that catalogue's lifetime
 * ends, its instances are removed, forgotten and disposed. Enumeration goes through
 * SortedInstances, which caches the sorter's output and is reset on every add or remove. Viewers
 * can also receive each instance's single TAttribute, read lazily from its type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.Application.Extensibility
{
  public class TypesInstantiator<T, TAttribute> : IViewable<T>, IEnumerable<T> where T : class where TAttribute : PartAttribute
  {
    private readonly ISorter<T> mySorter;
    private readonly ViewableCollection<T> myInstances;
    /// <summary>
    /// Maps each live instance back to the type it was created from. GetAttributes rejects any
    /// instance that is not in this map.
    /// </summary>
    private readonly Dictionary<T, Type> myTypeMap = new Dictionary<T, Type>();
    /// <summary>
    /// Attribute lookups per instance. They are cleared together with myTypeMap when the instance's
    /// catalogue goes away.
    /// </summary>
    private readonly Dictionary<T, IEnumerable<TAttribute>> myAttrsCache = new Dictionary<T, IEnumerable<TAttribute>>();
    /// <summary>
    /// Cached sorter output. Null means it is rebuilt on the next enumeration.
    /// </summary>
    private ICollection<T> mySortedInstances;

    public TypesInstantiator([NotNull]Lifetime lifetime, IPartsCatalogueSet catalogueSet,
      ISorter<T> sorter = null)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      myInstances = new ViewableCollection<T>(lifetime);
      mySorter = sorter;
      catalogueSet.Catalogues.View(lifetime,
        (catalogueLifetime, catalogue) => AddParts(catalogueLifetime, catalogue));
    }

    public void View(Lifetime lifetime, Action<Lifetime, T> viewer)
    {
      myInstances.View(lifetime, viewer);
    }

    public void View(Lifetime lifetime, Action<Lifetime, T, TAttribute> viewer)
    {
      // The three-argument viewer gets each instance with its attribute. GetAttribute throws if
      // the type does not carry exactly one TAttribute.
      myInstances.View(lifetime, (instanceLifetime, type) => viewer(instanceLifetime, type, GetAttribute(type)));
    }

    private void AddParts([NotNull]Lifetime lifetime, IPartsCatalogue catalogue)
    {
      var instances = new List<T>();
      var filter = new CatalogueAttributeFilter<TAttribute>();
      foreach (Type type in filter.GetParts(catalogue).SelectNotNull(part => Logger.Catch(part.Bind)))
      {
        // Types not assignable to T are logged and skipped, so the cast below is only tried on
        // compatible types.
        if (!(typeof(T).IsAssignableFrom(type)))
        {
          Logger.LogError("Type {0} should be subtype of {1}", type.FullName, typeof(T).FullName);
          continue;
        }
        
        var instance = default(T);
        // Any exception from creating the instance is logged and the type is skipped, so one
        // broken type does not stop the rest.
        try
        {
          instance = (T) Activator.CreateInstance(type);
        }
        catch (Exception exc)
        {
          Logger.LogException(string.Format("Can not instantiate type {0}", type.FullName), exc);
        }

        // A type that failed to construct leaves instance null, so it stays out of both the
        // collection and the type map.
        if (instance != null)
        {
          instances.Add(instance);
          myTypeMap.Add(instance, type);
        }
      }

      // Clears the sorted cache before adding, so the next enumeration sorts the enlarged set.
      mySortedInstances = null;
      myInstances.AddRange(instances);

      // When this catalogue's lifetime ends, only the instances created here for it are removed
      // and disposed, in the order they were added.
      lifetime.AddAction(() =>
      {
        mySortedInstances = null;
        myInstances.RemoveRange(instances);
        foreach (T instance in instances)
        {
          myTypeMap.Remove(instance);
          myAttrsCache.Remove(instance);
          var disposable = instance as IDisposable;
          if (disposable != null) 
            disposable.Dispose();
        }
      });
    }

    private ICollection<T> SortedInstances
    {
      get
      {
        // Without a sorter, the live collection is enumerated directly. With one, the sort runs
        // once and its result is reused until the next add or remove.
        return mySorter == null
          ? (ICollection<T>) myInstances
          : mySortedInstances ?? (mySortedInstances = mySorter.Sort(myInstances));
      }
    }

    private IEnumerable<TAttribute> GetAttributes(T instance)
    {
      if (instance == null)
        throw new ArgumentNullException("instance");

      Type type;
      if (!myTypeMap.TryGetValue(instance, out type))
        throw new ArgumentException("Irrelevant instance");

      IEnumerable<TAttribute> attributes;
      if (!myAttrsCache.TryGetValue(instance, out attributes))
      {
        // Reads only attributes declared on the type itself, not inherited ones.
        attributes = type.GetCustomAttributes(typeof(TAttribute), false).OfType<TAttribute>();
        myAttrsCache.Add(instance, attributes);
      }
      
      return attributes;
    }

    [NotNull]
    private TAttribute GetAttribute([NotNull]T instance)
    {
        // Single throws when the type has no TAttribute or more than one.
        return GetAttributes(instance).Single();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<T> GetEnumerator()
    {
      return SortedInstances.GetEnumerator();
    }

    /// <summary>
    /// Orders instances with a comparison over each instance paired with its TAttribute. The
    /// attribute is read from the instance's runtime type, not from myTypeMap.
    /// </summary>
    private sealed class ComparisonSorter : ISorter<T>
    {
      private readonly Comparison<Pair<TAttribute, T>> myComparison;

      public ComparisonSorter([NotNull] Comparison<Pair<TAttribute, T>> comparison)
      {
        myComparison = comparison;

        if (comparison == null)
        {
          throw new ArgumentNullException("comparison");
        }
      }

      public ICollection<T> Sort(ICollection<T> unsorted)
      {
        var sorted = unsorted.AsList();
        sorted.Sort((x, y) =>
        {
          var x_attr = x.GetType().GetCustomAttributeNoInherit<TAttribute>();
          var y_attr = y.GetType().GetCustomAttributeNoInherit<TAttribute>();
          return myComparison(Pair.Of(x_attr, x), Pair.Of(y_attr, y));
        });

        return sorted;
      }
    }
  }
}
