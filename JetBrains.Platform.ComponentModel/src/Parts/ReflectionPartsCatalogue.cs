/*
 * Builds a parts catalogue by loading each assembly from disk with reflection and keeping only the
 * types that carry a part attribute. All the work happens eagerly in the constructor, and the two
 * getters just return the collected lists. An assembly that fails to load or list its types is
 * logged and skipped, so the catalogue can end up partial or empty without the constructor
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class ReflectionPartsCatalogue : IPartsCatalogue
  {
    private readonly IList<FileSystemPath> myAssemblyLocations;
    private readonly IList<PartCatalogueType> myParts;
    private readonly HashSet<PartCatalogueAssembly> myAssemblies;

    public ReflectionPartsCatalogue([NotNull] IList<FileSystemPath> assemblyLocations,
      [NotNull] IPartCatalogueFactory typeFactory)
    {
      if (assemblyLocations == null) throw new ArgumentNullException("assemblyLocations");
      if (typeFactory == null) throw new ArgumentNullException("typeFactory");

      myAssemblyLocations = assemblyLocations;
      myParts = new List<PartCatalogueType>();
      myAssemblies = new HashSet<PartCatalogueAssembly>();

      foreach (var assemblyLocation in myAssemblyLocations)
        try
        {
          var assembly = Assembly.LoadFrom(assemblyLocation.FullPath);
          // GetTypes can throw when some types cannot be loaded; the catch below then skips that
          // whole assembly.
          var partTypes = assembly.GetTypes().Where(PartHelpers.HasPartAttribute);
          var catalogueAssembly = PartHelpers.CreateAssembly(typeFactory, assembly);
          // ToList materialises the parts once, so the same instances are both added and scanned
          // for their assemblies, and nothing is added if conversion fails partway.
          var parts = partTypes.Select((type => PartHelpers.CreateType(catalogueAssembly, type, typeFactory))).ToList();
          myParts.AddRange(parts);
          // Assemblies are recorded only through their parts, so an assembly with no part types
          // never shows up in GetAssemblies; the hash set drops the repeats.
          myAssemblies.AddRange(parts.Select(catalogueType => catalogueType.Assembly));
        }
        catch (Exception ex)
        {
          var message = new InvalidOperationException(
            "Failed to read assembly metadata when adding its parts to the catalog.", ex);
          Logger.LogException(message);
        }
    }

    public IEnumerable<PartCatalogueAssembly> GetAssemblies()
    {
      return myAssemblies;
    }

    public IEnumerable<PartCatalogueType> GetParts()
    {
      return myParts;
    }
  }
}
