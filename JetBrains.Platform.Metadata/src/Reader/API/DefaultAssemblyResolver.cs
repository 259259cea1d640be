namespace JetBrains.Metadata.Reader.API
{
  using System.Collections.Generic;
  using Metadata.Access;
  using Metadata.Utils;
  using Util;

  /// <summary>
  /// Default implementation of the AssemblyResolver interface. It uses the supplied
  /// paths to search for assemblies matching the requested reference and selects 
  /// one that more closely matches the requested name. Assemblies are loaded using 
  /// the supplied reader.
  /// </summary>
  public class DefaultAssemblyResolver : IAssemblyResolver
  {
    /// <summary>
    /// Used both to test candidate files and to open the chosen one.
    /// </summary>
    readonly IMetadataProvider myMetadataProvider;

    /// <summary>Initializes a new DefaultAssemblyResolver instance.</summary>
    /// <param name="paths">
    /// Paths where need to resolve references at.
    /// </param>
    public DefaultAssemblyResolver(params FileSystemPath[] paths)
      : this(MetadataProviderFactory.DefaultProvider, paths)
    {}


    /// <summary>Initializes a new DefaultAssemblyResolver instance.</summary>
    /// <param name="paths">
    /// Paths where need to resolve references at.
    /// </param>
    public DefaultAssemblyResolver(IEnumerable<FileSystemPath> paths)
      : this (MetadataProviderFactory.DefaultProvider, paths)
    {}


    /// <summary>Initializes a new DefaultAssemblyResolver instance.</summary>
    /// <param name="metadataProvider">
    /// MetadataProvider implementation to be used to create IMetadataAccess instances.
    /// </param>
    /// <param name="paths">
    /// Paths where need to resolve references at.
    /// </param>    
    public DefaultAssemblyResolver(IMetadataProvider metadataProvider, params FileSystemPath[] paths)
    {
      myMetadataProvider = metadataProvider;

      foreach (var path in paths)
        AddPath(path);
    }


    /// <summary>Initializes a new DefaultAssemblyResolver instance.</summary>
    /// <param name="metadataProvider">
    /// MetadataProvider implementation to be used to create IMetadataAccess instances.
    /// </param>   
    /// <param name="paths">
    /// Paths where need to resolve references at.
    /// </param>
    public DefaultAssemblyResolver(IMetadataProvider metadataProvider, IEnumerable<FileSystemPath> paths)
    {
      myMetadataProvider = metadataProvider;

      foreach (var path in paths)
        AddPath(path);
    }


    /// <summary>
    /// A set, so adding the same folder twice does not search it twice; search order follows the
    /// set's enumeration.
    /// </summary>
    readonly JetHashSet<FileSystemPath> myPaths = new JetHashSet<FileSystemPath>();

    /// <summary>
    /// Adds the specified path to the set of paths used to resolve references.
    /// </summary>
    /// <param name="path">The path to add to the assembly resolver.</param>
    public void AddPath(FileSystemPath path)
    {
      myPaths.Add(path);
    }


    /// <summary>
    /// Maps a requested name to the file last found for it; an entry is checked again before use
    /// and dropped when it no longer fits.
    /// </summary>
    readonly Dictionary<AssemblyNameInfo, FileSystemPath> myPathCache = new Dictionary<AssemblyNameInfo, FileSystemPath>();


    /// <summary>
    /// Performs real reference resolution the search for the best file name to 
    /// be used to map the reference to the actual file.
    /// </summary>
    /// <param name="nameToResolve">The name of the reference to be resolved by the resolver.</param>
    /// <param name="assemblyLocation">The full path of the assembly mapping the requested
    /// reference is returned here.</param>
    /// <returns>IAssemblyReference instances corresponding to the supplied name.</returns>
    public IMetadataAccess ResolveAssembly(AssemblyNameInfo nameToResolve, out FileSystemPath assemblyLocation)
    {
      long bestNameDistance = long.MaxValue;
      assemblyLocation = null;

      Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: resolving assembly {0}", nameToResolve.FullName);

      // probe the path cache first.
      if (myPathCache.ContainsKey(nameToResolve))
      {
        var cachedPath = myPathCache[nameToResolve];

        // A cached file is used only if it still exists, still has the requested name and version,
        // and still opens; otherwise the entry goes and a full search follows.
        if (cachedPath.ExistsFile)
        {
          var cachedAssemblyName = cachedPath.GetAssemblyName();
          if (cachedAssemblyName != null &&
            nameToResolve.CompareNameAndVersion(cachedAssemblyName))
          {
            var cachedMetadataReader = myMetadataProvider.TryGetFromFile(cachedPath);
            if (cachedMetadataReader != null)
            {
              assemblyLocation = cachedPath;
              return cachedMetadataReader;
            }
          }
        }

        // file is missing or does not match - remove it from the cache
        myPathCache.Remove(nameToResolve);
      }

      // search for the file in the assembly paths
      foreach (var path in myPaths)
      {
        Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: searching in {0}", path);

        // Only a file named after the assembly with a .dll extension is probed in each folder;
        // .exe files are not found.
        var candidateFilePath = path.Combine(nameToResolve.Name + ".dll");
        if (candidateFilePath.ExistsFile)
        {
          var fileAssemblyName = candidateFilePath.GetAssemblyName();
          if (fileAssemblyName != null)
          {
            long nameDistance = fileAssemblyName.Distance(nameToResolve);

            // A distance of long.MaxValue marks a name that cannot satisfy the request; smaller
            // distances mean closer matches.
            if (nameDistance == long.MaxValue)
            {
              Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: wrong candidate {0}", candidateFilePath);
            }
            else if (nameDistance < bestNameDistance)
            {
              // The candidate is opened only to check that it holds metadata and is then disposed;
              // a file without metadata is skipped without becoming the best match.
              var candidateReader = myMetadataProvider.GetFromFileDisposable(candidateFilePath);
              using (candidateReader)
              {
                if (candidateReader.MetadataAccess == null)
                  continue;
              }

              bestNameDistance = nameDistance;
              assemblyLocation = candidateFilePath;

              // The cache key is the file's own assembly name, which may differ from the requested
              // name.
              myPathCache[fileAssemblyName] = candidateFilePath;
              Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: better candidate name {0}",
                candidateFilePath);
            }
            else
            {
              Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: rejected candidate name {0}",
                candidateFilePath);
            }
          }
        }
      }

      if (assemblyLocation == null) return null;

      // The chosen file is opened again here; this may still return null if it can no longer be
      // read.
      return myMetadataProvider.TryGetFromFile(assemblyLocation);
    }
  }
}
