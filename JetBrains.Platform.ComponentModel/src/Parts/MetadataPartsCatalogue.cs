/*
 * Builds a parts catalogue by reading each given assembly through a MetadataLoader, keeping the
 * types that PartHelpers.HasPartAttribute accepts and turning them into catalogue types through
 * the supplied factory. The loader and its resolver exist only inside the Lifetimes.Using scope,
 * so both are gone when the constructor returns. An assembly that fails to read is logged and
 * skipped, so the catalogue may be partial. The resolver is handed
 * ReferencedAssemblyResolutionFailures to record failures in referenced assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.Application.Parts
{
  public class MetadataPartsCatalogue : IPartsCatalogue
  {
    private readonly IList<FileSystemPath> myAssemblyLocations;
    private readonly IList<PartCatalogueType> myParts;
    private readonly HashSet<PartCatalogueAssembly> myAssemblies; 

    /// <summary>
    /// The field initializer runs before the constructor body, so this instance is already non-null
    /// when it is passed to the resolver.
    /// </summary>
    [NotNull]
    public readonly CompoundException ReferencedAssemblyResolutionFailures = new CompoundException();

    public MetadataPartsCatalogue([NotNull] IList<FileSystemPath> assemblyLocations, [NotNull] IPartCatalogueFactory typeFactory, [CanBeNull] Func<Lifetime, IAssemblyResolver> FCreateAdditionalResolvers = null)
    {
      if (assemblyLocations == null)
        throw new ArgumentNullException(nameof(assemblyLocations));
      if (typeFactory == null) 
        throw new ArgumentNullException(nameof(typeFactory));

      myAssemblyLocations = assemblyLocations;
      myParts = new List<PartCatalogueType>();
      myAssemblies = new HashSet<PartCatalogueAssembly>();

      Lifetimes.Using(lifetime =>
      {
        var loader = new MetadataLoader(PartHelpers.CreateResolver(lifetime, assemblyLocations, FCreateAdditionalResolvers, ReferencedAssemblyResolutionFailures));
        // Disposes the loader when the Using scope ends, after every location has been read.
        lifetime.AddDispose(loader);

        foreach (var location in myAssemblyLocations)
        {
          try
          {
            var metadataAssembly = loader.LoadFrom(location, JetFunc<AssemblyNameInfo>.True);
            var types = metadataAssembly.GetTypes().Where(PartHelpers.HasPartAttribute);

            // ToList reads all of the assembly's parts before anything is added, so a failure
            // part-way through adds none of them.
            var parts = types.Select(type => PartHelpers.CreateType(type, typeFactory)).ToList();

            myParts.AddRange(parts);
            // Each part repeats its assembly. The HashSet keeps one entry per assembly name and
            // location, and assemblies that have no parts are never recorded.
            myAssemblies.AddRange(parts.Select(catalogueType => catalogueType.Assembly));
          }
          catch (Exception ex)
          {
            var exception = new InvalidOperationException("Failed to read assembly metadata when adding its parts to the catalog.", ex);
            Logger.LogException(exception);
          }
        }
      });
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
