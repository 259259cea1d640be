/*
 * Chains several catalogue filters so that a part must pass each of them in turn, with each filter
 * working on the previous filter's output.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class CatalogueIntersectFilter : IPartsCatalogueFilter
  {
    private readonly IEnumerable<IPartsCatalogueFilter> myFilters;

    public CatalogueIntersectFilter(params IPartsCatalogueFilter[] filters)
      : this(filters.AsEnumerable())
    {
    }

    public CatalogueIntersectFilter(IEnumerable<IPartsCatalogueFilter> filters)
    {
      // The sequence is stored as given and enumerated again on every GetParts call.
      myFilters = filters;
    }

    public IEnumerable<PartCatalogueType> GetParts(IPartsCatalogue catalogue)
    {
      // The first filter reads from the catalogue itself and the rest refine its result. With no
      // filters, the whole catalogue is returned unfiltered.
      IEnumerable<PartCatalogueType> result = null;
      foreach (IPartsCatalogueFilter filter in myFilters)
      {
        result = result == null ? filter.GetParts(catalogue) : filter.GetParts(result);
      }

      return result ?? catalogue.GetParts();
    }

    public IEnumerable<PartCatalogueType> GetParts(IEnumerable<PartCatalogueType> parts)
    {
      IEnumerable<PartCatalogueType> result = parts;

      foreach (IPartsCatalogueFilter filter in myFilters)
      {
        result = filter.GetParts(result);
      }

      return result;
    }
  }
}
