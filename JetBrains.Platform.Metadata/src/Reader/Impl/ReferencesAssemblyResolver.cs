using System;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
  /// <summary>
  /// References assembly resolver.
  /// </summary>
  public class ReferencesAssemblyResolver : IAssemblyResolver
  {
    /// <summary>
    /// Path to original assembly
    /// </summary>
    private readonly FileSystemPath myOriginalAssembly;

    /// <summary>
    /// Initializes new instance of <see cref="ReferencesAssemblyResolver"/>.
    /// </summary>
    /// <param name="originalAssembly">Path to original assembly</param>
    public ReferencesAssemblyResolver([NotNull] FileSystemPath originalAssembly)
    {
      // The original assembly's directory is the last place searched, so a null path is rejected
      // up front.
      if (originalAssembly == null)
        throw new ArgumentNullException("originalAssembly");

      myOriginalAssembly = originalAssembly;
    }

    /// <summary>
    /// Tries to resolve the name of an assembly to its location.
    /// </summary>
    /// <param name="name">Name of the assembly to resolve</param>
    /// <returns>Location of the assembly, given the specified <paramref name="name"/>.
    /// If the resolver does not know where that assembly is, it must return null.</returns>
    private FileSystemPath Resolve(AssemblyNameInfo name)
    {
      // First in GAC.
      FileSystemPath path = GacUtil.ResolveInGac(name);
      if (path != null) return path;

      // v4.0 in GAC
      path = GacUtil40.ResolveInGac(name, "v4.0");
      if (path != null) return path;

      // Now try references.
      var possibleAssemblyPath = myOriginalAssembly.Directory.Combine(name.Name + ".dll");
      if (possibleAssemblyPath.ExistsFile)
      {
        AssemblyNameInfo possibleAssemblyName = AssemblyNameExtensions.GetAssemblyName(possibleAssemblyPath);
        // A local file is accepted only when its name and version match. A same-named file with a
        // different version yields null.
        if (possibleAssemblyName.CompareNameAndVersion(name))
          return possibleAssemblyPath;
      }

      return null;
    }

    /// <summary>
    /// Resolves path to assembly.
    /// </summary>
    /// <param name="name">Assembly name to resolve.</param>
    /// <param name="assemblyLocation">Assembly location (out parameter)</param>
    /// <returns>Instance of <see cref="IMetadataAccess"/>, representing assembly, identified by <paramref name="name"/>.</returns>
    public IMetadataAccess ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
    {
      // The out location is set even though the provider is created afterwards. A non-null
      // location does not promise that metadata could be read.
      assemblyLocation = Resolve(name);
      if (assemblyLocation != null)
        return MetadataProviderFactory.DefaultProvider.GetFromFile(assemblyLocation);

      return null;
    }
  }
}
