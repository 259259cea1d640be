namespace JetBrains.Metadata.Reader.API
{
  using Annotations;
  using Metadata.Access;
  using Metadata.Utils;
  using Util;

  /// <summary>
  /// Assembly resolver that performs search in global assembly cache.
  /// </summary>
  public class GacAssemblyResolver : IAssemblyResolver
  {
    /// <summary>
    /// Either path may be null; a null path is skipped during resolution.
    /// </summary>
    readonly FileSystemPath myGacPath;
    readonly FileSystemPath myGacPath40;

    public GacAssemblyResolver(FileSystemPath gacPath, FileSystemPath gacPath40)
    {
      myGacPath = gacPath;
      myGacPath40 = gacPath40;
    }

    [NotNull]
    public static GacAssemblyResolver CreateOnCurrentRuntimeGac()
    {
      return new GacAssemblyResolver(GacUtil.SystemGacPath.Value, GacUtil.SystemGacPath40.Value);
    }

    /// <summary>
    /// Performs actual search in GAC building assembly's path directly from assembly name.
    /// </summary>
    /// <param name="name">Name of the assembly to locate.</param>
    /// <returns>Path to the located assembly image file or null if not found.</returns>
    protected virtual FileSystemPath Resolve(AssemblyNameInfo name)
    {
      // The older cache is tried first; the version 4 cache is searched only when nothing is found
      // there.
      if (myGacPath != null)
      {
        var path = GacUtil.ResolveInGac(name, myGacPath);
        if (path != null)
        {
          return path;
        }
      }

      if (myGacPath40 != null)
      {
        var path = GacUtil.ResolveInGac40(name, "v4.0", myGacPath40);
        if (path != null)
        {
          return path;
        }
      }
      return null;
    }

    #region IAssemblyResolver Members

    /// <summary>
    /// Resolves reference to assembly by its name. Search is performed in GAC.
    /// </summary>
    /// <param name="name">Name of the assembly to resolve.</param>
    /// <param name="assemblyLocation">Location of resolved assembly.</param>
    /// <returns>Metadata access object for resolved assembly, or null.</returns>
    public IMetadataAccess ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
    {
      assemblyLocation = Resolve(name);
      // A path can be found and still yield null if the file cannot be read as metadata.
      return assemblyLocation != null
               ? MetadataProviderFactory.DefaultProvider.TryGetFromFile(assemblyLocation)
               : null;
    }

    #endregion
  }
}
