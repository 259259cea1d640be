/*
 * Presents a catalogue seen through a filter. Its parts are the filter's output, and its
 * assemblies are those of the remaining parts. User data is copied from the wrapped catalogue when
 * that catalogue is a UserDataHolder.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class FilteredCatalogue : UserDataHolder, IAttributedPartsCatalogue
  {
    private readonly IPartsCatalogue myCatalogue;
    private readonly IPartsCatalogueFilter myFilter;

    public FilteredCatalogue(IPartsCatalogue catalogue, IPartsCatalogueFilter filter)
    {
      myCatalogue = catalogue;
      myFilter = filter;

      var holder = catalogue as UserDataHolder;
      if (holder != null)
        UserDataHolder.CopyUserData(holder, this);
    }

    public IEnumerable<PartCatalogueAssembly> GetAssemblies()
    {
      return GetParts().Select(type => type.Assembly).Distinct();
    }

    public IEnumerable<PartCatalogueType> GetParts()
    {
      return myFilter.GetParts(myCatalogue);
    }

    public IEnumerable<PartCatalogueType> GetParts(System.Type attributeType)
    {
      // When the wrapped catalogue can look parts up by attribute, that result is filtered.
      // Otherwise every filtered part is checked for the attribute, and the matches are
      // materialized into a list.
      var attributed = myCatalogue as IAttributedPartsCatalogue;
      if (attributed != null)
      {
        return myFilter.GetParts(attributed.GetParts(attributeType));
      }
      return GetParts().Where(catalogueType => catalogueType.GetAttributes(attributeType).Any()).ToList();
    }
  }
}
