/*
 * Exposes every type in a set of part catalogues that carries TAttribute as a live viewable
 * collection, and reads that attribute on demand. The constructor subscribes to the catalogue set
 * for the given lifetime. Each catalogue's matching parts are bound to runtime types through
 * Logger.Catch, and null results are skipped. The bound types stay in myTypes for as long as that
 * catalogue's lifetime lasts.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.Extensibility
{
  public class TypeView<TAttribute> : IViewable<Type> where TAttribute : PartAttribute
  {
    private readonly ViewableCollection<Type> myTypes;
    /// <summary>
    /// Entries are added once per type and kept for the life of this view, independent of catalogue
    /// lifetimes.
    /// </summary>
    private readonly Dictionary<Type, TAttribute> myAttrsCache = new Dictionary<Type, TAttribute>();

    public TypeView(Lifetime lifetime, IPartsCatalogueSet catalogueSet)
    {
      myTypes = new ViewableCollection<Type>(lifetime);
      var filter = new CatalogueAttributeFilter<TAttribute>();
      catalogueSet.Catalogues.View(lifetime, (catalogueLifetime, catalogue) =>
        myTypes.AddRange(catalogueLifetime, filter.GetParts(catalogue).SelectNotNull(part => Logger.Catch(part.Bind))));
    }

    public void View(Lifetime lifetime, Action<Lifetime, Type> viewer)
    {
      myTypes.View(lifetime, viewer);
    }

    [NotNull]
    public TAttribute GetAttribute([NotNull]Type type)
    {
      TAttribute attr;
      if (!myAttrsCache.TryGetValue(type, out attr))
      {
        // Only an attribute declared directly on the type counts, because inherit is false. A type
        // without one throws instead of caching a null.
        attr = type.GetCustomAttribute<TAttribute>(false);

        if (attr == null)
          throw new InvalidOperationException(string.Format("Type {0} doesn't provide attribute {1}", type.FullName,
            typeof(TAttribute).FullName));

        myAttrsCache.Add(type, attr);
      }
      return attr;
    }
  }
}
