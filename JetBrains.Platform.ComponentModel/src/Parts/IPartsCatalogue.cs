/*
 * Source of part types, together with the assemblies those parts come from.
 */
using System.Collections.Generic;

namespace JetBrains.Application.Parts
{
  public interface IPartsCatalogue
  {
    IEnumerable<PartCatalogueAssembly> GetAssemblies();
    IEnumerable<PartCatalogueType> GetParts();
  }
}
