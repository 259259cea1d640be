/*
 * Plain holder for deserialized assemblies and part types. It stores the sequences it is given and
 * returns those same objects from the getters, with no copying or null checks.
 */
using System.Collections.Generic;

namespace JetBrains.Application.Parts.SerializedCatalogue
{
  public class SerializedCatalogue : IPartsCatalogue
  {
    private readonly IEnumerable<PartCatalogueAssembly> myAssemblies;
    private readonly IEnumerable<PartCatalogueType> myParts;

    public SerializedCatalogue(IEnumerable<PartCatalogueAssembly> assemblies, IEnumerable<PartCatalogueType> parts)
    {
      myAssemblies = assemblies;
      myParts = parts;
    }

    #region IPartsCatalogue Members

    public IEnumerable<PartCatalogueAssembly> GetAssemblies()
    {
      return myAssemblies;
    }

    public IEnumerable<PartCatalogueType> GetParts()
    {
      return myParts;
    }

    #endregion
  }
}
