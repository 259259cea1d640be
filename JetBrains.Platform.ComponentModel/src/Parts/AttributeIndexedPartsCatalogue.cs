/*
 * Wraps a part catalogue and answers queries for parts by attribute type, using an index keyed by
 * assembly-qualified attribute type name. The index is built lazily on the first GetParts(Type)
 * call and then kept. Each part is filed under its attribute's own type and under every base type
 * of it, so a query for a base attribute also finds parts marked with derived ones. The other
 * calls pass straight through to the wrapped catalogue.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class AttributeIndexedPartsCatalogue : UserDataHolder, IAttributedPartsCatalogue
  {
    private readonly IPartsCatalogue myCatalogue;
    private OneToListMap<string, PartCatalogueType> myIndex;

    public AttributeIndexedPartsCatalogue(IPartsCatalogue catalogue)
    {
      myCatalogue = catalogue;
    }

    public IEnumerable<PartCatalogueAssembly> GetAssemblies()
    {
      return myCatalogue.GetAssemblies();
    }

    public IEnumerable<PartCatalogueType> GetParts()
    {
      return myCatalogue.GetParts();
    }

    private void EnsurePartsIndex()
    {
      if (myIndex != null) return;

      // A set map comes first, so a part reached through several attributes or base paths is
      // stored once per key.
      OneToSetMap<string, PartCatalogueType> index = new OneToSetMap<string, PartCatalogueType>();
      foreach (var partCatalogueType in myCatalogue.GetParts())
      {
        foreach (var partAttribute in partCatalogueType.GetAttributes())
        {
          PartCatalogueType attrType = partAttribute.Type;
          index.Add(attrType.AssemblyQualifiedName, partCatalogueType);
          // BaseTypes are the direct bases only: their bases are walked too
          for (var superTypes = new List<PartCatalogueType>(attrType.BaseTypes); superTypes.Count > 0; superTypes.RemoveAt(0))
          {
            index.Add(superTypes[0].AssemblyQualifiedName, partCatalogueType);
            superTypes.AddRange(superTypes[0].BaseTypes);
          }
        }
      }

      // The set map is copied into a list map for lookup. Once assigned, myIndex is not rebuilt if
      // the wrapped catalogue changes later.
      OneToListMap<string, PartCatalogueType> res = new OneToListMap<string, PartCatalogueType>();
      foreach (KeyValuePair<string, ICollection<PartCatalogueType>> kvp in index)
      {
        res.AddValueRange(kvp.Key, kvp.Value);
      }

      myIndex = res;
    }

    public IEnumerable<PartCatalogueType> GetParts(Type attributeType)
    {
      EnsurePartsIndex();
      return myIndex[attributeType.AssemblyQualifiedName];
    }
  }
}
