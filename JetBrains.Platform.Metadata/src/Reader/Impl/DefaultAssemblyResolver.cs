using System.Collections.Generic;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;

namespace JetBrains.Metadata.Reader.Impl
{
#region DefaultAssemblyResolver class

/// <summary>
/// Default assembly resolver.
/// </summary>
public class DefaultAssemblyResolver : IAssemblyResolver
{
  #region Fields

  /// <summary>
  /// List of paths, marked to be searched (packages and other).
  /// </summary>
  readonly HashSet<FileSystemPath> myPaths = new HashSet<FileSystemPath>();

  /// <summary>
  /// Path cache
  /// </summary>
  readonly Dictionary<AssemblyNameInfo, FileSystemPath> myPathCache = new Dictionary<AssemblyNameInfo, FileSystemPath>();
  readonly IMetadataProvider myMetadataProvider;

  #endregion

  #region Construction

    /// <summary>
    /// Uses the default metadata provider and searches the given paths.
    /// </summary>
    public DefaultAssemblyResolver(params FileSystemPath[] paths)
      : this(MetadataProviderFactory.DefaultProvider, paths)
    {
    }

  /// <summary>
  /// Initializes new instance of <see cref="DefaultAssemblyResolver"/>
  /// </summary>
  /// <param name="paths">Paths to be searched for assemblies</param>
  public DefaultAssemblyResolver(IMetadataProvider metadataProvider, params FileSystemPath[] paths)
  {
    myMetadataProvider = metadataProvider;
    foreach (FileSystemPath path in paths)
      AddPath(path);
  }

  #endregion // Construction

  #region IAssemblyResolver members

  /// <summary>
  /// Adds path to searchers.
  /// </summary>
  /// <param name="path">Path to add</param>
  public void AddPath(FileSystemPath path)
  {
    // Paths go into a HashSet, so a duplicate path is searched once. The search order among paths
    // follows set enumeration, not insertion order.
    myPaths.Add(path);
  }

  /// <summary>
  /// Tries to resolve the name of an assembly to its location.
  /// </summary>
  /// <param name="nameToResolve">Name of the assembly to resolve.</param>
  /// <param name="assemblyLocation">Location of the assembly, given the specified <paramref name="nameToResolve"/>.
  /// If the resolver does not know where that assembly is, it must return null.</param>
  /// <returns>Instance of <see cref="IMetadataAccess"/> which allows assembly metadata
  /// be accessed, for <paramref name="nameToResolve"/> it succeeded. Otherwise, null.</returns>
  public IMetadataAccess ResolveAssembly(AssemblyNameInfo nameToResolve,
                                         out FileSystemPath assemblyLocation)
  {
    Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: resolving assembly {0}", nameToResolve.FullName);
    
    long minDistance = long.MaxValue;
    assemblyLocation = null;

    // A cached path is checked again, because the file may have been deleted or replaced. Any
    // mismatch drops the entry and falls through to a full search.
    if (myPathCache.ContainsKey(nameToResolve))
    {
      FileSystemPath path = myPathCache[nameToResolve];
      if (path.ExistsFile)
      {
        var possibleAssemblyName = AssemblyNameExtensions.GetAssemblyName(path);
        if (possibleAssemblyName != null && nameToResolve.CompareNameAndVersion(possibleAssemblyName))
        {
          var provider = myMetadataProvider.GetFromFile(path);
          if (provider != null)
          {
            assemblyLocation = path;
            return provider;
          }
        }
      }

      myPathCache.Remove(nameToResolve);
    }

    // Every search path is probed, and the candidate with the smallest distance to the requested
    // name is kept. A distance equal to long.MaxValue marks an incompatible candidate.
    foreach (FileSystemPath probingPath in myPaths)
    {
      Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: searching in {0}", probingPath);
      
      FileSystemPath possibleAssemblyPath = probingPath.Combine(nameToResolve.Name + ".dll");
      if (possibleAssemblyPath.ExistsFile)
      {
        AssemblyNameInfo possibleAssemblyName = AssemblyNameExtensions.GetAssemblyName(possibleAssemblyPath);
        if (possibleAssemblyName == null)
          continue;

        long distance = possibleAssemblyName.Distance(nameToResolve);
        if (distance == long.MaxValue)
        {
          Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: wrong candidate {0}", possibleAssemblyPath);
          continue;
        }

        // Only a strictly smaller distance replaces the current best, so on a tie the first path
        // enumerated wins.
        if (distance < minDistance)
        {
          // The candidate is opened once just to confirm that metadata can be read. That instance
          // is disposed, and the winner is opened again when returning.
          using (var result = MetadataProviderEx.GetFromFileDisposable(myMetadataProvider, possibleAssemblyPath))
            if (result.MetadataAccess == null) // Countlines bug
              continue;


          minDistance = distance;
          assemblyLocation = possibleAssemblyPath;
          // The cache key is the candidate's own name, not the requested name. A later request for
          // the exact name found will then hit the cache.
          myPathCache[possibleAssemblyName] = possibleAssemblyPath;

          Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: better candidate name {0}",
                            possibleAssemblyPath);
        }
        else
        {
          Logger.LogMessage(LoggingLevel.VERBOSE, "DefaultAssemblyResolver: rejected candidate name {0}",
                            possibleAssemblyPath);
        }
      }
    }

    // Returns null with a null location when no candidate qualified.
    return assemblyLocation == null ? null : myMetadataProvider.GetFromFile(assemblyLocation);
  }

  #endregion // IAssemblyResolver members
}

#endregion // DefaultAssemblyResolver class
}
