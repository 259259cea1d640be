/*
 * Selects catalogue parts that carry a given attribute type. A catalogue that can be queried by
 * attribute is asked directly; any other catalogue has every part scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.Parts
{
  public class CatalogueAttributeFilter : IPartsCatalogueFilter
  {
    private readonly Type myAttributeType;

    public CatalogueAttributeFilter(Type attributeType)
    {
      myAttributeType = attributeType;
    }

    public virtual IEnumerable<PartCatalogueType> GetParts(IPartsCatalogue catalogue)
    {
      var attributedCatalogue = catalogue as IAttributedPartsCatalogue;
      if (attributedCatalogue != null)
        return attributedCatalogue.GetParts(myAttributeType).ToList();

      return catalogue.GetParts().Where(catalogueType => catalogueType.GetAttributes(myAttributeType).Any()).ToList();
    }

    /// <summary>
    /// Applies the same attribute test to an existing set of parts, without a catalogue.
    /// </summary>
    public IEnumerable<PartCatalogueType> GetParts(IEnumerable<PartCatalogueType> parts)
    {
      return parts.Where(catalogueType => catalogueType.GetAttributes(myAttributeType).Any()).ToList();
    }
  }

  public class CatalogueAttributeFilter<TAttribute> : CatalogueAttributeFilter
    where TAttribute : PartAttribute
  {
    /// <summary>
    /// Takes the attribute type from the type argument, which must be a PartAttribute subclass.
    /// </summary>
    public CatalogueAttributeFilter()
      : base(typeof(TAttribute))
    {
    }
  }
}
