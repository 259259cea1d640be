/*
 * Catalogue that can also list only its parts that carry a given attribute type.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Application.Parts
{
  public interface IAttributedPartsCatalogue : IPartsCatalogue
  {
    IEnumerable<PartCatalogueType> GetParts(Type attributeType);
  }
}
