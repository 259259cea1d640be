/*
 * Turns Visual Studio IVsHierarchy objects into project-model descriptors for one solution:
 * project, folder and file descriptors plus their properties. BuildDescriptors sends each
 * hierarchy through GetOrCreateDescriptor. That method caches results in a per-call dictionary
 * keyed by hierarchy, treats miscellaneous-files and solution hierarchies specially, and resolves
 * a parent pointer by recursing into the parent hierarchy. It then works out the platform and
 * properties and can walk child items through ProcessSubitems.
 * CreateProjectDescriptorWithMissingItems builds only the chain of descriptors from a project root
 * down to one item. Statistics keeps growing across every call on the instance, and the platform,
 * target-data, property and child-item steps are virtual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application.Extensibility;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Common;
using JetBrains.ProjectModel.Properties.Flavours;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.ActionManagement;
using Project = EnvDTE.Project;
using PlatformID = JetBrains.ProjectModel.PlatformID;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// One instance exists per solution. Apart from Statistics, which nothing here resets, each call
  /// keeps its own state in the dictionary and visited set it is given.
  /// </summary>
  [SolutionInstanceComponent]
  public class ProjectModelDescriptionBuilder
  {
    readonly ISolution mySolution;

    readonly PlatformManager myPlatformManager;
    readonly ProjectFlavoursFactory myProjectFlavoursFactory;
    readonly ProjectModelUpdater myProjectModelUpdater;
    readonly ProjectModelExtensionsContainer myProjectModelExtensionsContainer;
    readonly IProjectFileExtensions myProjectFileExtensions;
    readonly VSBuildSettingsManager myBuildSettingsManager;
    readonly VsLocalizer myLocalizer;
    readonly VSSolutionManager mySolutionManager;
    readonly IVsEnvironmentInformation myVSEnvironmentInformation;
    readonly ProjectModelPropertiesBuilder myProjectModelPropertiesBuilder;
    /// <summary>
    /// Any folder item whose location equals this path is dropped, with its whole subtree, while
    /// child items are walked.
    /// </summary>
    private readonly FileSystemPath mySolutionCacheFolder;

    internal ProjectModelStatistics Statistics { get; private set; }

    public ProjectModelDescriptionBuilder(ISolution solution, PlatformManager platformManager, ProjectFlavoursFactory projectFlavoursFactory, ProjectModelUpdater projectModelUpdater, ProjectModelExtensionsContainer projectModelExtensionsContainer, IProjectFileExtensions projectFileExtensions,
      VSBuildSettingsManager buildSettingsManager, VsLocalizer localizer, VSSolutionManager solutionManager, ISolutionCachesConfiguration solutionCachesConfiguration, IVsEnvironmentInformation vsEnvironmentInformation, ProjectModelPropertiesBuilder projectModelPropertiesBuilder)
    {
      myPlatformManager = platformManager;
      myProjectFlavoursFactory = projectFlavoursFactory;
      myProjectModelUpdater = projectModelUpdater;
      myProjectModelExtensionsContainer = projectModelExtensionsContainer;
      myProjectFileExtensions = projectFileExtensions;
      myBuildSettingsManager = buildSettingsManager;
      myLocalizer = localizer;
      mySolutionManager = solutionManager;
      myVSEnvironmentInformation = vsEnvironmentInformation;
      myProjectModelPropertiesBuilder = projectModelPropertiesBuilder;
      mySolution = solution;
      Statistics = new ProjectModelStatistics();
      // Resolved once at construction, so every later walk compares against the same cache folder.
      mySolutionCacheFolder = solutionCachesConfiguration.GetSolutionCacheFolder(solution);
    }

    /// <summary>
    /// Wraps BuildDescriptors for one hierarchy. It returns Pair.Empty when no entry was recorded,
    /// which happens when the hierarchy has side effects or no properties factory produced
    /// properties. Otherwise the bool is the arePropertiesCorrect result.
    /// </summary>
    public Pair<IProjectDescriptor, bool> BuildDescriptor([NotNull] IVsHierarchy hierarchy, UpdateFlags flags, [CanBeNull] Func<IVsHierarchy, IProject> projectLookup)
    {
      var hierarchyToResult = BuildDescriptors(new[] {hierarchy}, flags, projectLookup);
      Pair<IProjectDescriptor, bool> result;
      return hierarchyToResult.TryGetValue(hierarchy, out result) ?  result : Pair<IProjectDescriptor, bool>.Empty;
    }

    /// <summary>
    /// One dictionary is shared by the whole loop, so a parent reached from several children is
    /// built once. The returned map can also hold parent hierarchies reached by recursion, not only
    /// the ones passed in.
    /// </summary>
    public Dictionary<IVsHierarchy, Pair<IProjectDescriptor, bool>> BuildDescriptors(IEnumerable<IVsHierarchy> hierarchies, UpdateFlags flags, [CanBeNull] Func<IVsHierarchy, IProject> projectLookup = null)
    {
      var hierarchyToResult = new Dictionary<IVsHierarchy, Pair<IProjectDescriptor, bool>>();
      foreach (var hier in hierarchies)
      {
        GetOrCreateDescriptor(hier, hierarchyToResult, flags, projectLookup);
      }
      return hierarchyToResult;
    }

    [CanBeNull]
    public IProjectDescriptor CreateProjectDescriptorWithMissingItems(VsHierarchyItem hitem,
      [CanBeNull] Func<IVsHierarchy, IProject> projectLookup = null)
    {
      // collect path to our hitem
      var hitemsToProcess = new Stack<VsHierarchyItem>();
      // Walks upward, pushing every ancestor below the root, and stops at the root or a null item.
      // For root > FolderA > b.cs, it pushes b.cs and then FolderA, so FolderA is popped first.
      var currentItem = hitem;
      while (!currentItem.IsRootItem && !currentItem.IsNullItem)
      {
        hitemsToProcess.Push(currentItem);
        currentItem = currentItem.GetParent();
      }

      // Uses zero flags and a fresh dictionary, so nothing cached by earlier BuildDescriptors
      // calls is reused.
      var projectDescriptor = GetOrCreateDescriptor(
        hitem.Hierarchy,
        new Dictionary<IVsHierarchy, Pair<IProjectDescriptor, bool>>(),
        0,
        projectLookup);
      if (projectDescriptor == null) return null;

      var currentFolderDescriptor = (IProjectFolderDescriptor) projectDescriptor;
      while (!hitemsToProcess.IsEmpty())
      {
        currentItem = hitemsToProcess.Pop();
        var itemDescriptor = CreateChildItemDescriptor(currentItem, currentFolderDescriptor);
        // An item that maps to no descriptor, such as a sub-project or an item without a usable
        // path, is skipped. The items below it then attach to the last folder reached.
        if (itemDescriptor == null) continue;

        currentFolderDescriptor.Items.Add(itemDescriptor);
        // some Vs hierarchies, for example, database hierarchies, they don't show directly in solution explorer hierarchy
        // instead, they are expanded only when enumerated
        if (currentItem == hitem && hitem.GetProperty<bool>(VSHPROPID.VSHPROPID_HasEnumerationSideEffects))
        {
          var itemFolderDescriptor = itemDescriptor as IProjectFolderDescriptor;
          if (itemFolderDescriptor != null) 
            ProcessSubitems(hitem, itemFolderDescriptor, new JetHashSet<VsHierarchyItem>());
        }

        // Files never become the current folder, so a deeper item after a file still attaches to
        // the last folder.
        currentFolderDescriptor = itemDescriptor as IProjectFolderDescriptor ?? currentFolderDescriptor;
      }

      return projectDescriptor;
    }

    /// <summary>
    /// Picks the fallback platform used when the hierarchy gives none. When the environment reports
    /// major version 8, it takes the first .NET Framework platform with version at most 2.0 and the
    /// default profile. If there is none, or for any other version, it uses the manager's default
    /// platform.
    /// </summary>
    protected virtual PlatformID GetDefaultPlatformId()
    {
      if (myVSEnvironmentInformation.VsVersion2.Major == 8)
      {
        var maxVersion = new Version(2, 0);
        var platformInfo = myPlatformManager.GetAllPlatformInfos().FirstOrDefault( 
          info => info.Identifier == FrameworkIdentifier.NetFramework && info.Version <= maxVersion && info.Profile == ProfileIdentifier.Default )
          ?? myPlatformManager.GetDefaultPlatformInfo();

        return platformInfo.PlatformID;
      }

      return myPlatformManager.GetDefaultPlatformInfo().PlatformID;
    }
    
    [CanBeNull]
    private IProjectDescriptor GetOrCreateDescriptor(
      [NotNull] IVsHierarchy hierarchy,
      Dictionary<IVsHierarchy,Pair<IProjectDescriptor,bool>> descriptors,
      UpdateFlags flags,
      [CanBeNull] Func<IVsHierarchy, IProject> projectLookup)
    {
      // These hierarchies are never put in the dictionary, so each request for one logs again and
      // yields null.
      if(hierarchy.IsHierarchyWithSideEffects())
      {
        Logger.LogMessage(@"Ignoring hierarchy with side effects");
        return null;
      }

      Pair<IProjectDescriptor, bool> result;
      // The cache check makes repeated or recursive requests for the same hierarchy return the
      // descriptor already built.
      if(descriptors.TryGetValue(hierarchy, out result)) return result.First;

      // Miscellaneous-files and solution hierarchies get fixed GUIDs and placeholder properties.
      // They are stored with the flag set to true and get no parent pointer and no child walk.
      if(hierarchy.IsMiscFilesHierarchy(myLocalizer))
      {
        var miscFilesDescriptor = ProjectDescriptor.CreateByProjectName(
          SolutionElement.MiscellaneousFilesProjectGuid,
          new MiscFilesProjectProperties(), null, "Miscellaneous Files");
        descriptors.Add(hierarchy, Pair.Of<IProjectDescriptor, bool>(miscFilesDescriptor, true));
        return miscFilesDescriptor;
      }

      if(hierarchy.IsSolutionHierarchy())
      {
        var solutionDescriptor = ProjectDescriptor.CreateByProjectName(
          SolutionElement.SolutionProjectGuid,
          new SolutionProjectProperties(), null, "&");
        descriptors.Add(hierarchy, Pair.Of<IProjectDescriptor, bool>(solutionDescriptor, true));
        return solutionDescriptor;
      }

      IProjectPointer projectPointer = null;

      object parentHier;
      // Reads the parent hierarchy from the root item. A parent that is the solution leaves
      // projectPointer null, so the project hangs directly under the solution.
      hierarchy.GetProperty((uint)VSITEMID.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchy, out parentHier);
      var vsHierarchyParent = parentHier as IVsHierarchy;
      if (vsHierarchyParent != null && !vsHierarchyParent.IsSolutionHierarchy())
      {
        // An existing IProject found by projectLookup takes priority. Only when the lookup is
        // absent or returns null is a descriptor built for the parent by recursion.
        var project = projectLookup != null ? projectLookup(vsHierarchyParent) : null;
        if(project != null)
        {
          projectPointer = new ProjectPointer(project);
        } else
        {
          // The recursion passes the same dictionary and flags, so the parent is built once even
          // when several nested projects share it.
          var parentDescriptor = GetOrCreateDescriptor(vsHierarchyParent, descriptors, flags, projectLookup);          
          if (parentDescriptor != null)
            projectPointer = new ProjectPointerByProjectDescriptor(parentDescriptor, myProjectModelUpdater);
        }
      }

      // parent project may introduce child project and that child project may have you as a parent again :)
      // so, do not duplicate projects in the hierarchy
      if(descriptors.TryGetValue(hierarchy, out result)) return result.First;

      var projectGuid = hierarchy.GetRootItem().GetGuidPropertySafe(VSHPROPID.VSHPROPID_ProjectIDGuid);
      
      var projectTypeGuid = hierarchy.GetRootItem().GetGuidPropertySafe(VSHPROPID.VSHPROPID_TypeGuid);
      var platformIdVs = GetDefaultPlatformId();
      // The returned triple holds, in order, the project name, the project folder and the project
      // file path. They feed the three descriptor kinds chosen below.
      var projFileLocations = ProjectModelSynchronizer.GetProjectFilePathOrProjectLocation(hierarchy, projectTypeGuid);
      var projectName = projFileLocations.A;
      var projectLocation = projFileLocations.B;
      var projectFileLocation = projFileLocations.C;
  
      var projectTypeGuids = ProjectModelSynchronizer.GetProjectTypeGuids(hierarchy, projectFileLocation);

      // Prefers the platform the hierarchy reports and falls back to platformIdVs. See
      // GetPlatformIdFromVs.
      var platformId = GetPlatformIdFromVs(hierarchy, projectTypeGuids, platformIdVs);

      var targetPlatormData = GetTargetPlatformData(hierarchy);

      bool arePropertiesCorrect;
      var properties = CreateProjectProperties(hierarchy, platformId, projectTypeGuids, projectTypeGuid, projectFileLocation, projectLocation, targetPlatormData, flags.UpdateProjectProperties(), out arePropertiesCorrect);

      // Counted before the null check, so a project with no applicable properties factory still
      // shows in Statistics even though it gets no descriptor.
      Statistics.AddProject(projectTypeGuid, projectTypeGuids);
      if(properties == null) return null;

      IProjectDescriptor projectDescriptor;
      // The descriptor kind is chosen by what is known: a project file path first, then a project
      // folder, then only the name.
      if(!projectFileLocation.IsNullOrEmpty())
      {
        var fileProps = CreateFileProperties(hierarchy.GetRootItem(), projectFileLocation);
        var projectFileDescriptor = new ProjectFileDescriptor(projectFileLocation, fileProps);
        Statistics.AddFile(projectFileDescriptor.Location);
        projectDescriptor = ProjectDescriptor.CreateByProjectFile(
          projectGuid,
          properties,
          projectPointer,
          projectFileDescriptor);
      } else if(!projectLocation.IsNullOrEmpty())
      {
        projectDescriptor = ProjectDescriptor.CreateByProjectLocation(
          projectGuid,
          properties,
          projectPointer,
          projectLocation);
      } else
      {
        projectDescriptor = ProjectDescriptor.CreateByProjectName(
          projectGuid,
          properties,
          projectPointer,
          projectName);
      }
      // The hierarchy is registered before its children are walked. Nested hierarchies reached
      // later then find it in the dictionary instead of building it twice.
      descriptors.Add(hierarchy, Pair.Of(projectDescriptor, arePropertiesCorrect));
      
      // The child walk starts with an empty visited set for this project.
      if(flags.CreateMissingItems())
        ProcessSubitems(hierarchy.GetRootItem(), projectDescriptor, new JetHashSet<VsHierarchyItem>());

      // if there's no parent project, then parent is solution
      // add current project descriptor to the project descriptor
      if(projectPointer is ProjectPointerByProjectDescriptor)
        ((IProjectFolderDescriptor)((ProjectPointerByProjectDescriptor)projectPointer).ProjectDescriptor).Items.Add(projectDescriptor);

      return projectDescriptor;
    }

    [CanBeNull]
    protected virtual TargetPlatformData GetTargetPlatformData(IVsHierarchy hierarchy)
    {
      // The base returns no target platform data, so unless overridden the factories receive null.
      return null;
    }

    [CanBeNull]
    protected virtual IProjectProperties CreateProjectProperties(
      IVsHierarchy hierarchy,
      PlatformID platformIdVs,
      ICollection<Guid> projectTypeGuids,
      Guid projectTypeGuid,
      FileSystemPath projectFileLocation,
      FileSystemPath projectLocation,
      [CanBeNull] TargetPlatformData targetPlatfromData,
      bool updateProjectProperties,
      out bool arePropertiesCorrect)
    {
      IProjectProperties properties = null;
      arePropertiesCorrect = true;

      // Every applicable factory is collected and passed through FilterOverriddenComponents. The
      // first factory in the resulting order that returns non-null properties wins.
      var factoryVss = myProjectModelExtensionsContainer.GetParts<IProjectPropertiesFactoryVs>(
        x => x.IsApplicable(hierarchy, projectTypeGuid, projectTypeGuids, platformIdVs)).ToList();

      var factories = factoryVss.FilterOverriddenComponents();
      foreach (var factory in factories)
      {
        properties = factory.CreateProjectProperties(hierarchy, projectTypeGuid, projectTypeGuids, platformIdVs, targetPlatfromData);
        if (properties != null)
          break;
      }

      // arePropertiesCorrect stays true when no properties were made or no update was asked for.
      // Otherwise it takes the build settings manager's result.
      if(properties != null && updateProjectProperties)
        arePropertiesCorrect = myBuildSettingsManager.FillProjectProperties(hierarchy, properties, projectFileLocation, projectLocation);
      return properties;
    }

    [CanBeNull]
    protected virtual IProjectItemDescriptor CreateChildItemDescriptor(VsHierarchyItem childHitem, [NotNull] IProjectFolderDescriptor parentFolderDescriptor)
    {
      // Maps one hierarchy item to a descriptor. Sub-projects, items with no path or an
      // unparseable path, and F#-typed items give null. Folder types give folders. PhysicalFile or
      // an empty GUID gives a file. Any other GUID gives a folder, unless its path and name equal
      // the parent's.
      var itemTypeGuid = childHitem.GetGuidPropertySafe(VSHPROPID.VSHPROPID_TypeGuid);
      if(itemTypeGuid == ItemTypesGuid.SubProject)
        return null;

      // Without a path, or with one that parses to empty, the item cannot be placed on disk and
      // falls through to null.
      var itemLocation = childHitem.GetPath();
      if(itemLocation != null)
      {
        var itemPath = FileSystemPath.TryParse(itemLocation);
        if(!itemPath.IsEmpty) 
        {
          var itemName = childHitem.GetName();
          if(itemTypeGuid == ItemTypesGuid.PhysicalFolder || itemTypeGuid == ItemTypesGuid.VirtualFolder)
          {
            var folderDescriptor = new ProjectFolderDescriptor(itemName, itemPath)
                                   {
                                    IsHidden = childHitem.GetProperty<bool>(VSHPROPID.VSHPROPID_IsHiddenItem)
                                   };

            return folderDescriptor;
          }

          if(itemTypeGuid == ItemTypesGuid.PhysicalFile || itemTypeGuid == Guid.Empty)
          {
            var fileProps = CreateFileProperties(childHitem, itemPath);
            var projectFileDescriptor = new ProjectFileDescriptor(
              itemPath, fileProps);
            Statistics.AddFile(projectFileDescriptor.Location);
            // An item with an empty type GUID under a visible folder still becomes a hidden file.
            // A PhysicalFile item becomes hidden only when its parent folder is hidden.
            if (itemTypeGuid != ItemTypesGuid.PhysicalFile  || parentFolderDescriptor.IsHidden)
              fileProps.IsHidden = true;

            return projectFileDescriptor;
          }

          // F# file integration always returns empty GUIDs, project of unknown type
          if(itemTypeGuid == ProjectTypesGuid.FSharp)
            return null;

          // Some project systems can return some weird values for Hierarchy Item properties,
          // We are required to distinct project files from any other types of files or project
          // XML nodes e.g.:
          //   <Reference Include="System.Xml.XmlT`1">
          //     <HintPath>System.Xml.Linq.dll</HintPath>
          //
          // will return empty GUIDs
          if (itemTypeGuid != Guid.Empty)
          {
            // prevent projects inside project
            if(itemPath != parentFolderDescriptor.Location || itemName != parentFolderDescriptor.Name)
            {            
              var folderDescriptor = new ProjectFolderDescriptor(itemName, itemPath)
                                     {
                                       IsHidden = childHitem.GetProperty<bool>(VSHPROPID.VSHPROPID_IsHiddenItem)
                                     };
              return folderDescriptor;            
            }
          }
        }
      }
      return null;
    }

    protected virtual void ProcessSubitems(VsHierarchyItem folderHitem, IProjectFolderDescriptor folderDescriptor, JetHashSet<VsHierarchyItem> hitemsVisited)
    {
      // For IVsProject hierarchies, events from that project are ignored only while the walk runs,
      // because the lifetime ends when the lambda returns.
      var vsProject = folderHitem.Hierarchy as IVsProject;
      if(vsProject != null)
      {
        Lifetimes.Using(lifetime =>
        {
          mySolutionManager.IgnoreEventsFromVsProject(lifetime, vsProject);
          ProcessSubitemsRecursive(folderHitem, folderDescriptor, hitemsVisited, VsHierarchyItemEx.GetFirstChild, VsHierarchyItemEx.GetNextSibling);
        });
      } else
      {
        ProcessSubitemsRecursive(folderHitem, folderDescriptor, hitemsVisited, VsHierarchyItemEx.GetFirstChild, VsHierarchyItemEx.GetNextSibling);
      }
    } 
    
    protected void ProcessSubitemsRecursive(VsHierarchyItem folderHitem, IProjectFolderDescriptor folderDescriptor, JetHashSet<VsHierarchyItem> hitemsVisited, Func<VsHierarchyItem, VsHierarchyItem> getFirstChildFunc, Func<VsHierarchyItem, VsHierarchyItem> getNextSiblingFunc)
    {
      // The visited set is shared by the whole walk, so an item reached twice is expanded once and
      // cycles end.
      if(hitemsVisited.Contains(folderHitem)) return;
      hitemsVisited.Add(folderHitem);

      for (var childHitem = getFirstChildFunc(folderHitem); !childHitem.IsNullItem; childHitem = getNextSiblingFunc(childHitem))
      {
        var childDescriptor = CreateChildItemDescriptor(childHitem, folderDescriptor);
        var childFolderDescriptor = childDescriptor as IProjectFolderDescriptor;
        // Skipping with continue drops both the cache folder and everything below it.
        if (childFolderDescriptor != null && childFolderDescriptor.Location == mySolutionCacheFolder)
          continue;
        if (childDescriptor != null)
          folderDescriptor.Items.Add(childDescriptor);

        // Recursion also happens for file and null descriptors. Their children attach to the
        // nearest enclosing folder descriptor.
        ProcessSubitemsRecursive(childHitem, childDescriptor as IProjectFolderDescriptor ?? folderDescriptor, hitemsVisited, getFirstChildFunc, getNextSiblingFunc);        
      }
    }

    [NotNull]
    private ProjectFilePropertiesDescriptor CreateFileProperties([NotNull] VsHierarchyItem hitem, FileSystemPath filePath)
    {
      // Callers pass the root item or a child item. The check stops a null item from reaching the
      // properties builder.
      if(hitem == null) throw new ArgumentNullException("hitem");

      var result = new ProjectFilePropertiesDescriptor();

      var fileTypeByPath = myProjectFileExtensions.GetFileType(filePath.ExtensionWithDot);
      // Items with an unknown or missing file type get an empty properties descriptor, and the
      // properties builder is never called for them.
      if(fileTypeByPath.IsNullOrUnknown()) return result;

      myProjectModelPropertiesBuilder.FillProperties(hitem, result);

      return result;
    }

    private PlatformID GetPlatformIdFromVs(IVsHierarchy hier, ICollection<Guid> projectTypeGuids, PlatformID defaultPlatformId)
    {
      PlatformID platformIdNet = null;
      // A project whose only type GUID is SolutionFolder gets a platform built from its type GUIDs
      // with no framework version.
      if (projectTypeGuids.Count == 1 && projectTypeGuids.First() == ProjectTypesGuid.SolutionFolder) {
        platformIdNet = PlatformUtils.CreatePlatformId(projectTypeGuids, defaultPlatformId, null);
      } else {
        // Reads the automation Project object from the root item. Its TargetFrameworkMoniker
        // property, when present and non-empty, is the preferred source of the platform.
        var project = VsHierarchyItemEx.GetProperty<Project>(hier.GetRootItem(), VSHPROPID.VSHPROPID_ExtObject);
        string targetFrameworkName = null;
        if (project!=null) {
          try
          {
            var property = project.Properties.TryGetProperty("TargetFrameworkMoniker");
            targetFrameworkName = property != null ? property.GetStringValueSafe(null) : null;
          } catch (Exception ex) {
            // A failure while reading the property is logged and ignored, leaving
            // targetFrameworkName null so the fallback below runs.
            Logger.LogExceptionSilently(ex);
          }
        }
        if (!string.IsNullOrEmpty(targetFrameworkName)) {
          platformIdNet = PlatformID.TryCreate(targetFrameworkName);
        }
        // Reached when the moniker is missing or PlatformID.TryCreate could not parse it. The
        // platform is then built from the type GUIDs, the default platform and the project's
        // target framework version.
        if (platformIdNet == null) {
          platformIdNet = PlatformUtils.CreatePlatformId(projectTypeGuids, defaultPlatformId, ProjectModelSynchronizer.GetTargetFrameworkVersion(project));
        }
      }

      // A platform the manager does not know is replaced by the manager's default platform, not by
      // defaultPlatformId.
      if (myPlatformManager.GetPlatformInfo(platformIdNet)==null) {
        Logger.LogMessage(@"Unknown platform '{0}'", platformIdNet);
        return myPlatformManager.GetDefaultPlatformInfo().PlatformID;
      }
      return platformIdNet;
    }    
  }
}
