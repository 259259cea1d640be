/*
 * Narrows a sequence of catalogue part types down to the selected ones.
 */
using System.Collections.Generic;
using JetBrains.Application.Parts;

namespace JetBrains.Application.Components
{
  public interface IPartsSelector
  {
    IEnumerable<PartCatalogueType> SelectParts(IEnumerable<PartCatalogueType> parts);
  }
}
