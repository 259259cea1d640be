/*
 * Filters part types, taken either from a whole catalogue or from an explicit sequence.
 */
using System.Collections.Generic;

namespace JetBrains.Application.Parts
{
  public interface IPartsCatalogueFilter
  {
    IEnumerable<PartCatalogueType> GetParts(IPartsCatalogue catalogue);
    IEnumerable<PartCatalogueType> GetParts(IEnumerable<PartCatalogueType> parts);
  }
}
