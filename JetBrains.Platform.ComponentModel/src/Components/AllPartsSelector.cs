/*
 * Selector that passes every part through unchanged and returns the same sequence it was given;
 * only a null sequence is rejected.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Parts;

namespace JetBrains.Application.Components
{
  public class AllPartsSelector : IPartsSelector
  {
    public IEnumerable<PartCatalogueType> SelectParts(IEnumerable<PartCatalogueType> parts) {
      if (parts == null)
        throw new ArgumentNullException("parts");

      return parts;
    }
  }
}
