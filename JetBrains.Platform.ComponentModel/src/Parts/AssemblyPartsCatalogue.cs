/*
 * Builds a part catalogue from one loaded assembly. The constructor wraps the assembly through the
 * factory and collects, once, every type that PartHelpers reports as carrying a part attribute.
 * Both accessors then return those stored results, and GetAssemblies yields exactly that one
 * assembly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class AssemblyPartsCatalogue : IPartsCatalogue
  {
    private readonly PartCatalogueAssembly myAssembly;
    private readonly IList<PartCatalogueType> myParts;

    public AssemblyPartsCatalogue(Assembly assembly, IPartCatalogueFactory typeFactory)
    {
      myAssembly = PartHelpers.CreateAssembly(typeFactory, assembly);
      // GetTypes runs here, so a type load failure surfaces from the constructor.
      myParts = assembly.GetTypes()
        .Where(PartHelpers.HasPartAttribute)
        .Select(type => PartHelpers.CreateType(type, typeFactory))
        .ToList();
    }

    public IEnumerable<PartCatalogueAssembly> GetAssemblies()
    {
      yield return myAssembly;
    }

    public IEnumerable<PartCatalogueType> GetParts()
    {
      return myParts;
    }
  }
}
