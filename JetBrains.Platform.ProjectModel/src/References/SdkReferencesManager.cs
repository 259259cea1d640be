/*
 * Keeps a per-solution registry of SDK modules keyed by identity and tracks which project SDK
 * references point at each one. InitializeSdkModule creates a module once per identity, adds it as
 * a top-level project, loads its file tree and, for some SDKs, adds a reference to the platform
 * SDK. As a change provider tied to the solution, Execute reads project-model changes and records
 * added SDK references in three maps. On removal it drops them and removes any module left without
 * references once the change finishes. The maps answer lookups from reference to module, module to
 * references, and nested assembly reference to its containing SDK reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Properties.Common;
using JetBrains.ProjectModel.Sdk;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.References
{
  [SolutionInstanceComponent]
  public class SdkReferencesManager : IChangeProvider
  {
    #region Fields

    /// <summary>
    /// Keyed by SDK identity. InitializeSdkModule adds entries, and Execute removes a module once
    /// no references point at it.
    /// </summary>
    private readonly Dictionary<string, ISdkModule> mySdkModules = new Dictionary<string, ISdkModule>();
    /// <summary>
    /// Maps one module to the set of SDK references using it; an empty set in Execute triggers
    /// removal of the module.
    /// </summary>
    private readonly OneToSetMap<ISdkModule, IProjectToSdkReference> mySdkModuleToClientsMap = new OneToSetMap<ISdkModule, IProjectToSdkReference>();
    private readonly Dictionary<IProjectToSdkReference, ISdkModule> myReferenceToModuleMap = new Dictionary<IProjectToSdkReference, ISdkModule>();
    private readonly JetBrains.ProjectModel.Impl.SolutionElement mySolution;
    /// <summary>
    /// Maps each nested assembly reference of a tracked SDK reference back to that SDK reference.
    /// If a nested reference appears under two SDK references, the first one added wins.
    /// </summary>
    private readonly Dictionary<IProjectToModuleReference, IProjectToSdkReference> myNestedReferenceToContainerMap = new Dictionary<IProjectToModuleReference, IProjectToSdkReference>();
    private readonly ChangeManager myChangeManager;
    public static String WindowsSdkName = "Windows";
    #endregion

    #region Public methods

    public void InitializeSdkModule(SdkModuleInfo sdkModuleInfo, JetBrains.ProjectModel.Impl.SolutionElement solution, TargetPlatformData targetPlatfromData)
    {
      // Duplicate identities are ignored, so a module is created and opened at most once per
      // identity until Execute removes it.
      if (mySdkModules.ContainsKey(sdkModuleInfo.Identity)) return;

      var sdkModule = CreateAndOpenSdkModule(sdkModuleInfo, solution, targetPlatfromData);

      mySdkModules.Add(sdkModule.SdkIdentity, sdkModule);
    }

    [CanBeNull]
    public ISdkModule GetSdkModule(string identity)
    {
      ISdkModule sdkModule;
      mySdkModules.TryGetValue(identity, out sdkModule);
      return sdkModule;
    }

    [CanBeNull]
    public ISdkModule ResolveSdkReference(IProjectToSdkReference reference)
    {
      ISdkModule sdkModule;
      myReferenceToModuleMap.TryGetValue(reference, out sdkModule);
      return sdkModule;
    }

    public ICollection<IProjectToSdkReference> GetAllReferencesToSdkModule(ISdkModule targetSdkModule)
    {
      // Reads the map's set for the module; Execute uses the same lookup to decide whether to
      // remove the module.
      return mySdkModuleToClientsMap[targetSdkModule];
    }

    #endregion

    #region Private methods
    
    private ISdkModule CreateAndOpenSdkModule(SdkModuleInfo sdkModuleInfo, JetBrains.ProjectModel.Impl.SolutionElement solution, TargetPlatformData targetPlatfromData)

    {
      // Order: the module is registered in the solution before its items are loaded, and loaded
      // before the project manager opens it or it is given platform references.
      var result = new SdkModuleImpl(sdkModuleInfo, solution, new SdkModuleProperties(targetPlatfromData));
      solution.AddTopLevelProject(result);
      LoadItemsHierarchy(result, sdkModuleInfo);
      
      // Opening is skipped when the solution is no longer valid or has no project manager, which
      // leaves the module added but unopened.
      if(mySolution.IsValid() && mySolution.ProjectManager != null)
        mySolution.ProjectManager.OpenProject(result, null);

      if (result.IsMetroStyleSdk())
        FixSdkModuleReferences(result, solution);

      return result;
    }

    protected virtual void FixSdkModuleReferences(SdkModuleImpl referenceOwner, JetBrains.ProjectModel.Impl.SolutionElement solutionElement)
    {
      // Starts empty so that a missing target platform, or no platform SDK path, returns early
      // without adding anything.
      var sdkPath = FileSystemPath.Empty;
      var sdkData = referenceOwner.TargetPlatformData;
      if (sdkData != null)
        sdkPath = ToolLocationHelper.GetPlatformSDKPath(sdkData);

      if (sdkPath.IsEmpty)
        return;

      // We cannot add reference to itself
      if (referenceOwner.SDKModuleInfo.ManifestPath.Equals(sdkPath))
        return;

      if (sdkPath.ExistsDirectory)
      {
        var sdkInfo = SdkModuleUtil.GetSdkModuleInfoFromManifest(sdkPath.FullPath);
        if (sdkInfo != null)
        {
          // A second self check, by identity, for when the manifest path differs but the platform
          // SDK read from it is the owner module itself.
          if (sdkInfo.Identity == referenceOwner.SdkIdentity)
            return;

          var sdkToAdd = SdkReferenceFactory.GetInstance(solutionElement).CreateSdkReference(referenceOwner, sdkInfo);
          referenceOwner.DoAddSdkToSdkReference(sdkToAdd);
        }
      }
    }

    /// <summary>
    /// Recursively mirrors the directory tree under the parent's location, creating folders and
    /// files only for paths listed in the module info's hierarchy items. A directory left out of
    /// the list prunes its whole subtree. Parents that are not ProjectFolderImpl are skipped.
    /// </summary>
    private static void LoadItemsHierarchy(IProjectFolder parent, SdkModuleInfo sdkModuleInfo)
    {
      var folder = parent as ProjectFolderImpl;
      if (folder == null) return;

      foreach (var subFolderPath in parent.Location.GetChildDirectories())
      {
        if (!sdkModuleInfo.HierarchyItems.Contains(subFolderPath))
          continue;

        var path = new ProjectFolderPath(subFolderPath.Name, subFolderPath);
        var childFolder = folder.DoCreateFolder(path);
        LoadItemsHierarchy(childFolder, sdkModuleInfo);
      }

      foreach (var subFilePath in parent.Location.GetChildFiles())
      {
        if (!sdkModuleInfo.HierarchyItems.Contains(subFilePath))
          continue;

        folder.DoCreateFile(subFilePath);
      }
    }

    #endregion

    #region IChangeProvider members

    public object Execute(IChangeMap changeMap)
    {
      // Only changes to this solution's project model matter. With none, the method does nothing;
      // it returns null in every case.
      var projectModelChange = changeMap.GetChange<ProjectModelChange>(mySolution);
      if (projectModelChange == null)
        return null;

      var visitor = new SdkReferenceChangeVisistor();
      projectModelChange.Accept(visitor);
      var referenceDeltas = visitor.SdkReferenceChanges;

      foreach (var referenceDelta in referenceDeltas)
      {
        var reference = referenceDelta.ProjectToModuleReference as IProjectToSdkReference;
        if (reference == null)
          continue;

        // The module is looked up through the indexer by the identity recorded in the reference,
        // so that identity must already have been registered by InitializeSdkModule.
        var sdkModule = mySdkModules[reference.SdkReferenceInfo.Identity];

        // Added and removed are checked independently, so a delta flagged as both is counted up
        // and then down.
        if (referenceDelta.IsAdded)
          IncrementReferencesCount(sdkModule, reference);

        if (referenceDelta.IsRemoved)
        {
          DecrementReferencesCount(reference, sdkModule);

          var referencesToModule = mySdkModuleToClientsMap[sdkModule];
          // When the last reference goes, the module leaves the registry at once, but its removal
          // from the solution is deferred until the current change has finished.
          if (referencesToModule.IsEmpty())
          {
            mySdkModules.Remove(sdkModule.SdkIdentity);

            var impl = sdkModule as SdkModuleImpl;
            if (impl != null)
              myChangeManager.ExecuteAfterChange(impl.Remove);
          }
        }
      }
      return null;
    }

    [CanBeNull]
    public IProjectToSdkReference GetContainingSdkReference([NotNull] IProjectToModuleReference projectToModuleReference)
    {
      IProjectToSdkReference refContainer;
      myNestedReferenceToContainerMap.TryGetValue(projectToModuleReference, out refContainer);
      return refContainer;
    }

    /// <summary>
    /// Adds each mapping only if it is absent, so repeated add deltas for the same reference leave
    /// the maps unchanged.
    /// </summary>
    private void IncrementReferencesCount(ISdkModule sdkModule, IProjectToSdkReference sdkReference)
    {
      if (!mySdkModuleToClientsMap.ContainsPair(sdkModule, sdkReference))
        mySdkModuleToClientsMap.Add(sdkModule, sdkReference);

      if (!myReferenceToModuleMap.ContainsKey(sdkReference))
        myReferenceToModuleMap.Add(sdkReference, sdkModule);

      foreach (var refToNestedAssembly in sdkReference.NestedAssemblyReferences)
      {
        if (!myNestedReferenceToContainerMap.ContainsKey(refToNestedAssembly))
          myNestedReferenceToContainerMap.Add(refToNestedAssembly, sdkReference);
      }
    }

    /// <summary>
    /// Reverses IncrementReferencesCount for one reference, including its nested assembly
    /// references.
    /// </summary>
    private void DecrementReferencesCount(IProjectToSdkReference sdkReference, ISdkModule sdkModule)
    {
      mySdkModuleToClientsMap.Remove(sdkModule, sdkReference);
      myReferenceToModuleMap.Remove(sdkReference);

      foreach (var refToNestedAssembly in sdkReference.NestedAssemblyReferences)
        myNestedReferenceToContainerMap.Remove(refToNestedAssembly);
    }

    #endregion

    #region IDebuggable members

    public void Dump(System.IO.TextWriter textWriter)
    {
      textWriter.WriteLine("Sdk modules:");
      var sortedSdks = mySdkModules.AsList();
      // Sorted by key with ordinal comparison so the dump output keeps a stable order.
      sortedSdks.Sort((pair1, pair2) => string.CompareOrdinal(pair1.Key, pair2.Key));

      foreach (var sdkByGuid in sortedSdks)
      {
        sdkByGuid.Value.Dump(textWriter);
        textWriter.WriteLine();
      }

      textWriter.WriteLine();
      textWriter.WriteLine("Sdk references:");

      var sortedSdkReferences = myReferenceToModuleMap.AsList();
      // References are ordered by "owner-name" text; for example, owner App and reference Sdk give
      // "App-Sdk".
      sortedSdkReferences.Sort((pair1, pair2) =>
              string.CompareOrdinal(

                string.Format("{0}-{1}", pair1.Key.OwnerModule.Name, pair1.Key.Name),
                string.Format("{0}-{1}", pair2.Key.OwnerModule.Name, pair2.Key.Name)));

      foreach (var sdkReferenceByGuid in sortedSdkReferences)
      {
        // Only SdkReferenceImpl instances are written; other reference types are skipped in this
        // section.
        var reference = sdkReferenceByGuid.Key as SdkReferenceImpl;
        if (reference != null)
          reference.Dump(textWriter);
      }

      textWriter.WriteLine();
      textWriter.WriteLine("Mappings:");
      var sortedMapSdkModulesToClients = mySdkModuleToClientsMap.AsList();
      sortedMapSdkModulesToClients.Sort((pair1, pair2) => string.CompareOrdinal(pair1.Key.Name, pair2.Key.Name));
      foreach (var pair in sortedMapSdkModulesToClients)
      {
        textWriter.WriteLine(pair.Key);
        textWriter.WriteLine("<-");
        foreach (var value in pair.Value)
        {
          textWriter.Write(value.Name);
          textWriter.WriteLine("({0})", value.OwnerModule.Name);
        }
        textWriter.WriteLine();
      }
    }

    /// <summary>
    /// Walks the project-model delta tree and collects only the reference changes whose reference
    /// is an SDK reference.
    /// </summary>
    private class SdkReferenceChangeVisistor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly ICollection<ProjectReferenceChange> mySdkReferenceChanges = new List<ProjectReferenceChange>();

      #region Public properties

      public IEnumerable<ProjectReferenceChange> SdkReferenceChanges
      {
        get { return mySdkReferenceChanges; }
      }
      
      #endregion

      #region Public methods

      public override void VisitProjectReferenceDelta(ProjectReferenceChange change)
      {
        base.VisitProjectReferenceDelta(change);

        var referenceToModule = change.ProjectToModuleReference as IProjectToSdkReference;
        if (referenceToModule != null)
          mySdkReferenceChanges.Add(change);
      }

      #endregion
    }
    #endregion

    /// <summary>
    /// True only for an assembly that has at least one file, whose platform identifier is NetCore,
    /// which is not a winmd module, and whose first file lies under one of the NetCore platform
    /// folders.
    /// </summary>
    public bool IsNetCoreNestedModule(IModule module)
    {
      var assembly = module as IAssembly;
      if (assembly == null)
        return false;

      var assemblyFile = assembly.GetFiles().FirstOrDefault();
      if (assemblyFile == null)
        return false;
      
      var assemblyLocation = assemblyFile.Location;
      return module.PlatformID != null && module.PlatformID.Identifier == FrameworkIdentifier.NetCore
             && !assembly.IsWinmdModule()
             && myNetCoreProvider.GetNetCorePlatformFolders().Any(folder => folder.IsPrefixOf(assemblyLocation));
    }

    private readonly NetCoreProvider myNetCoreProvider;

    public SdkReferencesManager(JetBrains.ProjectModel.Impl.SolutionElement solution,
      ChangeManager changeManager, Lifetime lifetime, NetCoreProvider netCoreProvider)
    {
      mySolution = solution;
      myChangeManager = changeManager;
      myNetCoreProvider = netCoreProvider;

      // Registers this manager as a change provider for the lifetime and makes it depend on the
      // solution, so that Execute can read the solution's project-model changes.
      changeManager.RegisterChangeProvider(lifetime, this);
      changeManager.AddDependency(this, solution);
    }
  }

  public static class SdkModuleUtil
  {
    #region Public methods

    [CanBeNull]
    public static SdkModuleInfo GetSdkModuleInfoFromManifest(string sdkManifestDirectoryPath, string targetConfiguration = null, string targetArchitecture = null)
    {
      // Returns null when no content root is found for the manifest directory, configuration and
      // architecture. Null configuration and architecture are passed through as given.
      var mainDirectory = ToolLocationHelper.GetMostSpecificContentRoot(sdkManifestDirectoryPath, targetConfiguration, targetArchitecture);
      if (mainDirectory == null)
      {
        return null;
      }

      return ToolLocationHelper.GetSdkModuleInfo(mainDirectory, sdkManifestDirectoryPath);
    }

    /// <summary>
    /// True for a platform SDK whose target platform passes IsWindows8Platform, or for any SDK
    /// whose AppliesTo flags include WindowsAppContainer.
    /// </summary>
    public static bool IsMetroStyleSdk(this ISdkModule sdkModule)
    {
      var isMetroSdkBasedOnSdkPath = sdkModule.SDKModuleInfo.IsPlatformSdk && sdkModule.TargetPlatformData != null && IsWindows8Platform(sdkModule.TargetPlatformData);
      if (isMetroSdkBasedOnSdkPath)
        return true;

      var appliesTo = sdkModule.SDKModuleInfo.AppliesTo & SdkAppliesTo.WindowsAppContainer;
      return appliesTo != SdkAppliesTo.Undefined;
    }

    public static bool IsWindows8Platform(this TargetPlatformData data)
    {
      // Both identifier and version must match their literals exactly, using case-sensitive
      // ordinal string equality.
      return data.TargetPlatformIdentifier == "Windows"
        && data.TargetPlatformVersion == "8.0";
    }

    #endregion
  }
}
