/*
 * Filters catalogue parts by a caller-supplied predicate, either for a whole catalogue or for an
 * existing part sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.Parts
{
  public class CataloguePredicateFilter : IPartsCatalogueFilter
  {
    private readonly Func<PartCatalogueType, bool> myPredicate;

    public CataloguePredicateFilter(Func<PartCatalogueType, bool> predicate)
    {
      myPredicate = predicate;
    }

    public IEnumerable<PartCatalogueType> GetParts(IPartsCatalogue catalogue)
    {
      return GetParts(catalogue.GetParts());
    }

    public IEnumerable<PartCatalogueType> GetParts(IEnumerable<PartCatalogueType> parts)
    {
      // Where defers evaluation, so the predicate runs each time the result is enumerated.
      return parts.Where(myPredicate);
    }
  }
}
