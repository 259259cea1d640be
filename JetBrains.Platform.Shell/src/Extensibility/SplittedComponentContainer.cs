using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Extensibility
{
  /// <summary>
  /// Services split by key: the parts marked with <typeparamref name="TAttribute"/> are grouped by
  /// the type their attribute names (its property of type <see cref="Type"/>), and each group is a
  /// component container of its own, chained to the product's container. A key gets the services
  /// of its own type and, after them, those of its base types.
  /// The containers are made on first use from the running shell's catalogues and live as long as
  /// the process.
  /// </summary>
  public class SplittedComponentContainer<TKey, TAttribute> where TKey : class where TAttribute : PartAttribute
  {
    private readonly object myLock = new object();
    private Dictionary<Type, IComponentContainer> myContainers;

    [NotNull]
    protected TService GetService<TService>([NotNull] TKey key) where TService : class
    {
      var service = TryGetService<TService>(key);
      if (service == null)
        throw new InvalidOperationException(string.Format("There is no {0} for {1}", typeof(TService).Name, key));
      return service;
    }

    [CanBeNull]
    protected TService TryGetService<TService>([NotNull] TKey key) where TService : class
    {
      return GetContainers(key).Select(container => container.TryGetComponent<TService>()).FirstOrDefault(service => service != null);
    }

    [NotNull]
    protected IEnumerable<TService> GetServices<TService>([NotNull] TKey key) where TService : class
    {
      return GetContainers(key).SelectMany(container => container.GetComponents<TService>()).ToList();
    }

    /// <summary>
    /// One service of the type from each key that has it.
    /// </summary>
    [NotNull]
    protected IEnumerable<TService> GetServicesFromAll<TService>() where TService : class
    {
      return GetAllContainers().Select(container => container.TryGetComponent<TService>()).Where(service => service != null).ToList();
    }

    /// <summary>
    /// Every service of the type from every key.
    /// </summary>
    [NotNull]
    protected IEnumerable<TService> GetMultipleServicesFromAll<TService>() where TService : class
    {
      return GetAllContainers().SelectMany(container => container.GetComponents<TService>()).ToList();
    }

    private IEnumerable<IComponentContainer> GetContainers([NotNull] TKey key)
    {
      if (key == null) throw new ArgumentNullException("key");
      var containers = GetContainerMap();
      for (var type = key.GetType(); type != null && type != typeof(object); type = type.BaseType)
      {
        IComponentContainer container;
        if (containers.TryGetValue(type, out container))
          yield return container;
      }
    }

    private IEnumerable<IComponentContainer> GetAllContainers()
    {
      return GetContainerMap().Values;
    }

    private Dictionary<Type, IComponentContainer> GetContainerMap()
    {
      lock (myLock)
        return myContainers ?? (myContainers = CreateContainers());
    }

#pragma warning disable 612, 618
    private static Dictionary<Type, IComponentContainer> CreateContainers()
    {
      var statics = PlatformObsoleteStatics.Instance;
      var parent = statics.myProductComponentContainer;
      var catalogueSet = statics.GetComponent<IPartsCatalogueSet>();
      var lifetime = Lifetimes.Define(EternalLifetime.Instance, "SplittedComponentContainer." + typeof(TAttribute).Name).Lifetime;

      var parts = catalogueSet.Catalogues.ToLiveEnumerable(lifetime)
        .SelectMany(catalogue => new CatalogueAttributeFilter<TAttribute>().GetParts(catalogue))
        .ToList();
      var keyTypes = parts.Select(GetKeyType).Where(type => type != null).Distinct().ToList();

      var result = new Dictionary<Type, IComponentContainer>();
      foreach (var keyType in keyTypes)
      {
        var type = keyType;
        var container = new CatalogueComponentContainer<TAttribute>(lifetime, "Splitted." + typeof(TAttribute).Name + "." + type.Name, catalogueSet);
        container.Filter(new CataloguePredicateFilter(part => GetKeyType(part) == type));
        container.ChainTo(parent);
        container.Compose();
        result.Add(type, container);
      }
      return result;
    }
#pragma warning restore 612, 618

    /// <summary>
    /// The type the part's attribute names, or null when the part cannot be loaded.
    /// </summary>
    [CanBeNull]
    private static Type GetKeyType([NotNull] PartCatalogueType part)
    {
      try
      {
        var attribute = part.Bind().GetCustomAttributes(typeof(TAttribute), false).OfType<TAttribute>().FirstOrDefault();
        if (attribute == null)
          return null;
        var property = typeof(TAttribute).GetProperties(BindingFlags.Public | BindingFlags.Instance)
          .FirstOrDefault(p => p.PropertyType == typeof(Type) && p.GetIndexParameters().Length == 0);
        return property == null ? null : (Type) property.GetValue(attribute, null);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return null;
      }
    }
  }
}
