/*
 * Turns a resolved assembly path into a held entry in the solution's assembly collection. AddRef
 * checks its arguments, gets or creates the IAssemblyFile for the path, then asks the collection
 * to record a reference under the holder id and returns the resulting cookie.
 * GetOrCreateAssemblyFileInternal reuses a file already registered at that location. Otherwise it
 * builds a new AssemblyFile and attaches it either to an existing Assembly that has the same
 * extension, name and MVID, or to a new Assembly that it adds to the collection.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.Util;

namespace JetBrains.ProjectModel.src.model2.Assemblies.Impl {
  [SolutionInstanceComponent]
  public class AssemblyFactory : IAssemblyFactory {
    [NotNull] private readonly IShellLocks myLocks;
    [NotNull] private readonly PlatformManager myPlatformManager;
    [NotNull] private readonly ChangeManager myChangeManager;
    [NotNull] private readonly AssemblyCollection myAssemblyCollection;
    [NotNull] private readonly SolutionElement mySolution;
    [NotNull] private readonly IProjectModelUpdateThread myProjectModelUpdateThread;
    [NotNull] private readonly AssemblyInfoCache myAssemblyInfoCache;
    [NotNull] private readonly EffectiveReferencedAssemblyNamesExtractor myAssemblyNamesExtractor;

    public AssemblyFactory([NotNull] IShellLocks locks, [NotNull] AssemblyCollection assemblyCollection,
                           [NotNull] SolutionElement solution, [NotNull] IProjectModelUpdateThread projectModelUpdateThread, [NotNull] PlatformManager platformManager, [NotNull] ChangeManager changeManager, [NotNull] AssemblyInfoCache assemblyInfoCache, [NotNull] EffectiveReferencedAssemblyNamesExtractor assemblyNamesExtractor) {
      myLocks = locks;
      myAssemblyCollection = assemblyCollection;
      mySolution = solution;
      myProjectModelUpdateThread = projectModelUpdateThread;
      myPlatformManager = platformManager;
      myChangeManager = changeManager;
      myAssemblyInfoCache = assemblyInfoCache;
      myAssemblyNamesExtractor = assemblyNamesExtractor;
    }

    /// <summary>
    /// The explicit checks enforce the NotNull annotations at runtime. The platform ID may be null,
    /// in which case the file's own platform is looked up further down.
    /// </summary>
    [NotNull]
    public IAssemblyCookie AddRef([NotNull] AssemblyReferenceResolveResult resolveResult, [NotNull] string holderId, PlatformID platformID) {
      if (resolveResult == null)
        throw new System.ArgumentNullException("resolveResult");
      if (holderId == null)
        throw new System.ArgumentNullException("holderId");

      IAssemblyFile assemblyFile = GetOrCreateAssemblyFileInternal(resolveResult.PathToAssemblyFile, platformID);
      return myAssemblyCollection.AddRef(assemblyFile, holderId);
    }

    /// <summary>
    /// The lookup goes by location first, so calling again with the same path returns the already
    /// registered file and creates nothing.
    /// </summary>
    [NotNull]
    public IAssemblyFile GetOrCreateAssemblyFileInternal([NotNull] FileSystemPath expectedLocation, [CanBeNull] PlatformID platformId) {
      IAssemblyFile result = myAssemblyCollection.GetFileByLocation(expectedLocation);

      if (result == null) {
        // The assembly info cache is asked for the platform only when the caller didn't supply
        // one.
        if (platformId == null)
          platformId = myAssemblyInfoCache.GetPlatformId(expectedLocation);

        // The collection's time stamp is incremented before the new file and its assembly are
        // built and registered.
        myAssemblyCollection.IncrementTimeStamp();
        result = new AssemblyFile(expectedLocation, myLocks, myAssemblyInfoCache);
        AssemblyNameInfo assemblyName = result.AssemblyName;
        // When the metadata gives no assembly name, one is made from the file name; for example, a
        // path ending in Foo.dll gives the name Foo.
        if (assemblyName == null) 
          assemblyName = new AssemblyNameInfo(expectedLocation.NameWithoutExtension);
        Assembly assembly;
        // Assemblies with the same extension and name are returned keyed by MVID. If one matches
        // the new file's MVID, the file is added to that assembly; otherwise a new assembly is
        // created.
        IDictionary<System.Guid, Assembly> idToAssemblyMap = myAssemblyCollection.FindAssembliesByIdentity(expectedLocation.ExtensionWithDot, assemblyName);
        if (idToAssemblyMap.TryGetValue(result.Mvid, out assembly))
          CreateNewAssemblyFile(result, assembly);
        else
          CreateNewAssembly(assemblyName, result, platformId);
      }
      return result;
    }

    private void CreateNewAssemblyFile(IAssemblyFile assemblyFile, Assembly assembly) {
      // The existing assembly is asserted valid before the file is attached to it.
      assembly.AssertIsValid();
      assembly.AddAssemblyFile(assemblyFile);
    }

    private void CreateNewAssembly([NotNull] AssemblyNameInfo assemblyName, [NotNull] IAssemblyFile assemblyFile, PlatformID platformId) {
      // The name from the file's own metadata is preferred; the fallback name is used only when
      // the file has none.
      var assembly = new Assembly(mySolution, myPlatformManager, assemblyFile.AssemblyName ?? assemblyName, platformId, myChangeManager, assemblyFile, myAssemblyCollection, myLocks, myProjectModelUpdateThread, myAssemblyNamesExtractor);
      myAssemblyCollection.AddAssembly(assembly);
    }
  }
}
