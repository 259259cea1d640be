using System.Linq;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.Utils
{
  public static class ManifestResourceUtil
  {
    /// <summary>Where the named manifest resource of the assembly is, or null when it has none of that name.</summary>
    [CanBeNull]
    public static IManifestResourceDisposition GetManifestResourceDisposition([NotNull] IMetadataAssembly assembly, [NotNull] string resourceName)
    {
      IMetadataManifestResource resource = assembly.GetManifestResources().FirstOrDefault(candidate => candidate.Name == resourceName);
      return resource != null ? resource.GetDisposition() : null;
    }
  }
}
