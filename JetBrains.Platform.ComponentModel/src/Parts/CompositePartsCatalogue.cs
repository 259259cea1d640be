/*
 * Merges several catalogues into one by concatenating their assemblies and parts.
 */
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.Parts
{
  public class CompositePartsCatalogue : IPartsCatalogue
  {
    private readonly IList<IPartsCatalogue> myCatalogues;

    public CompositePartsCatalogue(IEnumerable<IPartsCatalogue> catalogues)
    {
      // The catalogue list is copied once, at construction.
      myCatalogues = catalogues.ToList();
    }

    public IEnumerable<PartCatalogueAssembly> GetAssemblies()
    {
      // Assemblies are de-duplicated because several catalogues may share one. Parts are
      // concatenated as they come, duplicates included.
      return myCatalogues.SelectMany(catalogue => catalogue.GetAssemblies()).Distinct();
    }

    public virtual IEnumerable<PartCatalogueType> GetParts()
    {
      return myCatalogues.SelectMany(catalogue => catalogue.GetParts());
    }
  }
}
