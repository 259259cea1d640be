/*
 * Resolves a reference from one or more source assembly files to the file path of the referenced
 * assembly. The framework resolver is asked first, and its first hit is returned at once.
 * Otherwise every pluggable resolver adds its candidates, in ascending Priority order. Each
 * candidate's assembly name is read through the shared AssemblyInfoCache, and
 * referenceName.ChooseAssemblyName picks one by index. CreateMetadataAssemblyResolver wraps the
 * manager as an IAssemblyResolver that resolves a name the same way and then opens the found file
 * with the default metadata provider.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers
{
  [SolutionInstanceComponent] 
  public class AssemblyToAssemblyReferencesResolveManager
  {
    private readonly IEnumerable<IAssemblyToAssemblyReferencesResolver> myResolvers;
    private readonly FrameworkAssemblyToAssemblyReferencesResolver myFrameworkResolver;
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    private readonly PlatformManager myPlatformManager;
    public AssemblyToAssemblyReferencesResolveManager(IEnumerable<IAssemblyToAssemblyReferencesResolver> resolvers, FrameworkAssemblyToAssemblyReferencesResolver frameworkResolver, AssemblyInfoCache assemblyInfoCache,
                                                      PlatformManager platformManager)
    {
      myFrameworkResolver = frameworkResolver;
      myAssemblyInfoCache = assemblyInfoCache;
      myPlatformManager = platformManager;
      List<IAssemblyToAssemblyReferencesResolver> list = new List<IAssemblyToAssemblyReferencesResolver>(resolvers);
      // Sorts ascending by the Priority on each resolver class's own attribute, so a resolver
      // marked 5 is asked before one marked 10; candidates from earlier resolvers therefore take
      // lower indices.
      list.Sort((x, y) => x.GetType().GetCustomAttributeNoInherit<AssemblyToAssemblyReferencesResolverAttribute>().Priority.CompareTo(y.GetType().GetCustomAttributeNoInherit<AssemblyToAssemblyReferencesResolverAttribute>().Priority));
      myResolvers = list;
    }
    [CanBeNull]
    public FileSystemPath ResolveReference(ICollection<FileSystemPath> sourceAssemblyFile, AssemblyNameInfo referenceName)
    {
      List<FileSystemPath> candidates = new List<FileSystemPath>();
      candidates.AddRange(myFrameworkResolver.ResolveReference(sourceAssemblyFile, referenceName));
      // A framework hit skips name matching through ChooseAssemblyName entirely; with several
      // platform folders matching, the first folder's path wins.
      if (candidates.Any())
        return candidates.FirstOrDefault();
      foreach (IAssemblyToAssemblyReferencesResolver resolver in myResolvers)
        candidates.AddRange(resolver.ResolveReference(sourceAssemblyFile, referenceName));
      // One entry is produced per candidate, null when the cache has no info, so positions in this
      // list line up with positions in candidates and the chosen index can be reused below.
      var containingAssemblies = candidates.Select(candidate =>
      {
        FileSystemPath resolvedPath;
        // The path-builder lambda ignores its arguments and returns the candidate itself, so the
        // cache reads exactly the file the resolver proposed.
        return myAssemblyInfoCache.GetAssemblyInfo(candidate.Directory, candidate.Name, (path, s) => candidate, out resolvedPath).IfNotNull(info => info.AssemblyName);
      }).ToList();
      int index;
      referenceName.ChooseAssemblyName(containingAssemblies, out index);
      // A negative index means no candidate name was chosen; the miss is logged and null returned.
      if (index >= 0)
        return candidates[index];
      // Multiple source files are joined with ":" in the log text.
      Logger.LogMessage("Can't resolve reference {0} from {1}", referenceName.FullName, sourceAssemblyFile.AggregateString(":"));
      return null;
    }
    /// <summary>Creates metadata assembly resolver.</summary>
    /// <returns>Metadata assembly resolver.</returns>
    /// <param name="assemblyPath">Assembly path.</param>
    public IAssemblyResolver CreateMetadataAssemblyResolver([NotNull] FileSystemPath assemblyPath)
    {
      if (assemblyPath == null)
        throw new System.ArgumentNullException("assemblyPath");
      else
        return new FullMetadataAssemblyResolver(assemblyPath, this);
    }
    private class FullMetadataAssemblyResolver : IAssemblyResolver
    {
      private readonly FileSystemPath[] myAssemblyPath;
      private readonly AssemblyToAssemblyReferencesResolveManager myManager;
      public FullMetadataAssemblyResolver(FileSystemPath assemblyPath, AssemblyToAssemblyReferencesResolveManager manager)
      {
        // Wrapped in a one-element array because ResolveReference takes a collection of source
        // files.
        myAssemblyPath = new[] {assemblyPath};
        myManager = manager;
      }
      /// <summary>Resolve specified assembly reference.</summary>
      /// <returns>Metadata access if assembly was resolved, null otherwise.</returns>
      /// <param name="name">Assembly name.</param>
      /// <param name="assemblyLocation">Assembly location.</param>
      public IMetadataAccess ResolveAssembly(AssemblyNameInfo name, out FileSystemPath assemblyLocation)
      {
        // A null location means the reference was not resolved, and no metadata access is
        // attempted.
        assemblyLocation = myManager.ResolveReference(myAssemblyPath, name);
        if (assemblyLocation == null)
          return null;
        return MetadataProviderFactory.DefaultProvider.TryGetFromFile(assemblyLocation);
      }
    }
  }
}
