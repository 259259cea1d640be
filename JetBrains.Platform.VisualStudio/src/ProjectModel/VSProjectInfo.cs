using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.MSBuild;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Flavours;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.Update;
using JetBrains.ProjectModel.Update.SdkReferences;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using VSLangProj;
using VSLangProj2;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using FileSystemPath = JetBrains.Util.FileSystemPath;
using PlatformID = JetBrains.ProjectModel.PlatformID;

namespace JetBrains.VsIntegration.ProjectModel
{
  public class VSProjectInfo : IDisposable
  {
    /// <summary>
    /// Project kind identifiers compared against EnvDTE.Project.Kind so that smart-device projects
    /// never get an explicit mscorlib reference.
    /// </summary>
    private const string LegacyProjectKindVbSmartDevice = @"{CB4CE8C6-1BDB-4DC7-A4D3-65A1999772F8}";
    private const string LegacyProjectKindCsharpSmartDevice = @"{20D4826A-C6FA-45DB-90F4-C717570B9F32}";
    [NotNull] private readonly IProject myProject;
    /// <summary>
    /// Not readonly because SetVsHierarchy can swap it later; every later call to GetExtProject,
    /// NoStdLib and the property reads goes through the current value.
    /// </summary>
    [NotNull] private IVsHierarchy myVsHierarchy;
    [NotNull] private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    /// <summary>
    /// Stays null for unsupported kinds, solution folders and projects without an automation
    /// object, and is reset to null when the lifetime ends; UpdateProjectReferences treats null as
    /// "nothing to do".
    /// </summary>
    private IVsProjectReferenceManager myReferenceManager;
    private readonly BizTalkReferencesHelper myBizTalkReferencesHelper;
    private readonly IShellLocks myLocks;
    private readonly VsProjectReferenceManagerFactory myVsProjectReferenceManagerFactory;
    private readonly PlatformManager myPlatformManager;
    private readonly IVsEnvironmentInformation myVsEnvironmentInformation;
    private readonly ProjectModelUpdater myProjectModelUpdater;
    private readonly ProjectReferenceFactory myProjectReferenceFactory;
    /// <summary>
    /// Owns every subscription and cleanup action made by this instance, so terminating it in
    /// Dispose undoes all of them at once.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;
    private readonly SdkReferenceFactory mySdkReferenceFactory;
    /// <summary>
    /// Only assigned once the constructor gets past its early returns.
    /// </summary>
    private readonly GroupingEvent myUpdateReferenceGroupingEvent;

    public VSProjectInfo([NotNull] ProjectModelSynchronizer projectModelSynchronizer,
                        [NotNull] IProject project, [NotNull] IVsHierarchy vsHierarchy, BizTalkReferencesHelper bizTalkReferencesHelper,
                        IShellLocks locks,
                        VsProjectReferenceManagerFactory vsProjectReferenceManagerFactory, PlatformManager platformManager,
                        IVsEnvironmentInformation vsEnvironmentInformation,
                        ProjectModelUpdater projectModelUpdater,
                        ProjectReferenceFactory projectReferenceFactory,
                        IFrameworkDetectionHelper frameworkDetectionHelper,
                        UnloadedProjectSupportManager unloadedProjectSupportManager,
                        SdkReferenceFactory sdkReferenceFactory,
                        ProjectFileDataCache projectFileDataCache,
                        ProjectReferencesProvider referencesProvider)
    {
      if (projectModelSynchronizer == null) throw new ArgumentNullException("projectModelSynchronizer");
      if (project == null) throw new ArgumentNullException("project");
      if (vsHierarchy == null) throw new ArgumentNullException("vsHierarchy");

      // The lifetime is named after the project so that a lifetime left unterminated can be traced
      // back to its project.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, string.Format("VsProjectInfo.{0}", project.Name));
      myLifetimeDefinition.EnsureEverTerminated_FreeThreaded(myLifetimeDefinition.ToString());

      myProject = project;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myVsHierarchy = vsHierarchy;
      myBizTalkReferencesHelper = bizTalkReferencesHelper;
      myLocks = locks;
      myVsProjectReferenceManagerFactory = vsProjectReferenceManagerFactory;
      myPlatformManager = platformManager;
      myVsEnvironmentInformation = vsEnvironmentInformation;
      myProjectModelUpdater = projectModelUpdater;
      myProjectReferenceFactory = projectReferenceFactory;
      myFrameworkDetectionHelper = frameworkDetectionHelper;
      mySdkReferenceFactory = sdkReferenceFactory;

      // These kinds have no references to track, so the instance is left without a manager or
      // grouping event.
      if (myProject.ProjectKind == ProjectKind.UNSUPPORTED ||
          myProject.ProjectKind == ProjectKind.SOLUTION_FOLDER)
        return;

      var vsProject = GetExtProject();
      if (vsProject == null)
        return;

      myReferenceManager = myVsProjectReferenceManagerFactory.CreateReferenceManager(myLifetimeDefinition.Lifetime, this, vsProject, 
        myProjectModelSynchronizer,
        myProjectReferenceFactory, unloadedProjectSupportManager, mySdkReferenceFactory, projectFileDataCache, referencesProvider);

      // Several ReferencesChanged notifications within 10 ms fire this handler once. The work is
      // then queued under a read lock because reading the model and resolving through MSBuild need
      // it.
      myUpdateReferenceGroupingEvent =
        myLocks.GroupingEvents.CreateEvent(myLifetimeDefinition.Lifetime, GetType().Name + "::UpdateReferenceGroupingEvent", TimeSpan.FromMilliseconds(10), Rgc.Invisible, () =>
        {
          myLocks.ExecuteOrQueueReadLock(myLifetimeDefinition.Lifetime, "UpdateProjectReferences", () =>
            UpdateProjectReferences(
                myProjectModelSynchronizer.TryResolveAssemblyReferencesUsingMsBuild(this)));
        });
      if (myReferenceManager != null)
      {
        // Registered before the Advise call, so on termination the manager field is cleared along
        // with the subscription.
        myLifetimeDefinition.Lifetime.AddAction(() => myReferenceManager = null);
        myReferenceManager.ReferencesChanged.Advise(myLifetimeDefinition.Lifetime, () => myUpdateReferenceGroupingEvent.FireIncoming());
      }
    }

    [NotNull]
    public IVsHierarchy VsHierarchy { get { return myVsHierarchy; } }
    
    /// <summary>
    /// Replaces only the stored hierarchy; the reference manager created from the old automation
    /// project is kept.
    /// </summary>
    public void SetVsHierarchy(IVsHierarchy vsHierarchy)
    {
      myVsHierarchy = vsHierarchy;
    }

    public EnvDTE.Project GetExtProject()
    {
      return VsHierarchyEx.GetExtProject(myVsHierarchy);
    }

    public IVsProjectReferenceManager ReferenceManager
    {
      get
      {
        return myReferenceManager;
      }
    }

    [NotNull]
    public IProject Project
    {
      get { return myProject; }
    }

    /// <summary>
    /// Returns -1 when there is no manager or the project is no longer valid. Otherwise it returns
    /// the number of descriptors reported by the manager. FixStdLibReferences can remove one entry
    /// from that same list, so the count is taken after any such removal.
    /// </summary>
    internal int UpdateProjectReferences(List<string> resolvedReferences)
    {
      if (myReferenceManager == null) return -1;

      if (!Project.IsValid())
      {
        Logger.LogError("Updating references of invalid project {0}", Project.Name);
        return -1;
      }

      var projectReferences = myReferenceManager.GetProjectReferences(resolvedReferences);
      // The final true argument is passed to the updater along with the adjusted collection.
      myProjectModelUpdater.UpdateProjectReferences(myProject, FixProjectReferences(projectReferences), true);
      return projectReferences.Count;
    }

    /// <summary>
    /// Builds a list of extra references that must exist implicitly and may remove the
    /// standard-library entry from the input list. When nothing is added the input list itself is
    /// returned; otherwise the input and the extras are merged with Union.
    /// </summary>
    private ICollection<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> FixProjectReferences(
      IList<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> references)
    {
      var result = new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>();
      // Holds the short names of the assembly references already present, compared
      // case-insensitively. Each step below checks and extends it, so one name is never added
      // twice.
      var referencedAssemblyNames = new JetHashSet<string>(references.Select(pair =>
      {
        var assemblyProjectReference = pair.First as ProjectToAssemblyReferenceDescriptor;
        if (assemblyProjectReference == null)
          return null;

        return assemblyProjectReference.AssemblyName.Name;
      }).WhereNotNull(), StringComparer.InvariantCultureIgnoreCase);

      // WinJS projects get an SDK reference to the Windows 8 platform SDK folder, but only when
      // that folder exists on disk.
      if (myProject.IsWinJSProjectKind())
      {
        var windows8Sdi = myFrameworkDetectionHelper.GetWindows8PlatfromSdkFolder();
        if (windows8Sdi.ExistsDirectory)
        {
          var sdkReference = new ProjectToSdkReferenceDescriptor(mySdkReferenceFactory, SdkReferencesManager.WindowsSdkName, windows8Sdi.FullPath);
          result.Add(new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(sdkReference, new ProjectReferenceProperties()));
        }
      }

      var microsoftVisualBasicReference = CreateReferenceToVisualBasicIfNecessary(referencedAssemblyNames);
      if (microsoftVisualBasicReference != null)
        result.Add(new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(microsoftVisualBasicReference, new ProjectReferenceProperties()));

      var platformId = myProject.PlatformID;
      FixStdLibReferences(references, platformId, referencedAssemblyNames, result);

      if (myProject.HasFlavour<BizTalkProjectFlavor>())
        result.AddRange(myBizTalkReferencesHelper.AddBizTalkHiddenReferences((ProjectImpl)myProject, referencedAssemblyNames));

      // Implicit references apply only for IDE major version 10 or later and a platform version of
      // at least 3.5. Platform 3.0 is excluded, and so is a project whose platform ID is null.
      if (myVsEnvironmentInformation.VsVersion2.Major >= 10 && platformId != null && platformId.Version >= new Version(3,5) && myProject.ShouldHaveImplicitReferences())
      {
        if (myVsHierarchy.GetBoolValue("AddAdditionalExplicitAssemblyReferences", true))
        {
          var additionalReferences = new JetHashSet<string>();
          additionalReferences.Add("System.Core");

          // Example: "System.Core; System.Data;$(Extra)" splits into three parts. "$(Extra)" is
          // dropped because it contains "$", " System.Data" is trimmed, and System.Core is already
          // in the set, so only System.Data is added if not yet referenced.
          var value = myVsHierarchy.GetStringValue("AdditionalExplicitAssemblyReferences", "");
          if (!string.IsNullOrEmpty(value))
            additionalReferences.AddRange(value.Split(';').Where(s => !s.Contains("$")).Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)));

          foreach (var assemblyName in additionalReferences)
          {
            if (referencedAssemblyNames.Contains(assemblyName))
              continue;

            referencedAssemblyNames.Add(assemblyName);
            // These references carry an empty path and are identified only by assembly name.
            var reference = new ProjectToAssemblyReferenceDescriptor(new AssemblyNameInfo(assemblyName), FileSystemPath.Empty);
            result.Add(new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(reference, new ProjectReferenceProperties()));
          }
        }
      }

      return result.IsEmpty() ? references : references.Union(result).ToList();
    }

    /// <summary>
    /// Decides which standard library assemblies the project depends on. For VB these are System
    /// and mscorlib, and the entry checked for removal is System. Otherwise it is mscorlib alone.
    /// With NoStdLib on, that entry is removed from the input list. With it off, every missing one
    /// is appended to additionalReferences.
    /// </summary>
    private void FixStdLibReferences(IList<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> references, PlatformID platformId, JetHashSet<string> referencedAssemblyNames, List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> additionalReferences)
    {
      var referencesMsCorLib = new List<Pair<string, Func<PlatformInfo, FileSystemPath>>>();
      Pair<string, Func<PlatformInfo, FileSystemPath>> pair;
      if (myProject.DefaultLanguage == ProjectLanguage.VBASIC)
      {
        var systemReference = new Pair<string, Func<PlatformInfo, FileSystemPath>>(
          "System", platformInfo =>
          {
            FileSystemPath folder = platformInfo.MicrosoftVisualBasicPath;
            if (folder.IsNullOrEmpty())
              return null;
            return folder.Directory.Combine("System.dll");
          });
        var mscorlib = new Pair<string, Func<PlatformInfo, FileSystemPath>>("mscorlib", platformInfo => platformInfo.MscorlibPath);
        referencesMsCorLib.Add(systemReference);
        referencesMsCorLib.Add(mscorlib);
        pair = systemReference;
      }
      else
      {
        pair = new Pair<string, Func<PlatformInfo, FileSystemPath>>("mscorlib", platformInfo => platformInfo.MscorlibPath);
        referencesMsCorLib.Add(pair);
      }

      if (NoStdLib(myVsHierarchy))
      {
        //This part removes mscorlib or system from references if NoStdLib == true 
        if (platformId != null && platformId.Identifier == FrameworkIdentifier.NetFramework)
        {
          var platformInfo = myPlatformManager.GetPlatformInfo(platformId);
          var path = platformInfo != null ? pair.Second.Invoke(platformInfo) : null;
          for (int i = 0; i < references.Count; i++)
          {
            var assemblyReferenceDescriptor = references[i].First as ProjectToAssemblyReferenceDescriptor;
            if (assemblyReferenceDescriptor == null)
              continue;

            // Only references marked as auto-referenced are candidates; a reference the user added
            // explicitly is left in place.
            if (!references[i].Second.AutoReferenced)
              continue;

            bool match = platformInfo != null && !assemblyReferenceDescriptor.HintPath.IsNullOrEmpty() && assemblyReferenceDescriptor.HintPath == path;
            if (!match)
            {
              AssemblyNameInfo name = assemblyReferenceDescriptor.AssemblyName;
              if (name.Name.Equals(pair.First, StringComparison.InvariantCultureIgnoreCase) &&
                  name.Version.Major == platformId.Version.Major && name.Version.Minor == platformId.Version.Minor)
                match = true;
            }
            if (match)
            {
              references.RemoveAt(i);
              // Stops after the first match, so at most one entry is removed.
              break;
            }
          }
        }
      }
      else
      { 
        // Std lib is required
        foreach (var stdReference in referencesMsCorLib)
        {
          // mscorlib goes through the smart-device checks; System (VB only) is created directly
          // from the path derived from the Microsoft.VisualBasic location.
          var msCorLibReference = stdReference.First == "mscorlib"
                                    ? CreateReferenceToMscorlibIfNecessary(referencedAssemblyNames)
                                    : CreateReferenceIfNotExists(referencedAssemblyNames, stdReference.First, stdReference.Second);
          if (msCorLibReference != null)
            additionalReferences.Add(new Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>(msCorLibReference, new ProjectReferenceProperties()));
        }

      }
    }

    /// <summary>
    /// Returns null when there is no automation project, when its kind is one of the legacy
    /// smart-device constants, or when the hierarchy's project type GUIDs include the VB
    /// smart-device type.
    /// </summary>
    [CanBeNull]
    private IProjectReferenceDescriptor CreateReferenceToMscorlibIfNecessary(JetHashSet<string> referencedAssemblyNames)
    {
      var prj = GetExtProject();
      if (prj == null || prj.Kind == LegacyProjectKindCsharpSmartDevice ||
          prj.Kind == LegacyProjectKindVbSmartDevice)
        return null;

      if (IsVBSmartdDeviceProject(myVsHierarchy))
        return null;

      return CreateReferenceIfNotExists(referencedAssemblyNames, "mscorlib", platformInfo => platformInfo.MscorlibPath);
    }

    /// <summary>
    /// Returns null when the name is already referenced, when the platform is unknown, or when the
    /// path function yields null or an empty path. The check and the set are not updated here;
    /// callers add the result to their own list.
    /// </summary>
    [CanBeNull]
    private IProjectReferenceDescriptor CreateReferenceIfNotExists(JetHashSet<string> referencedAssemblyNames, string referenceAssemblyName,
      Func<PlatformInfo, FileSystemPath> referencePathFunc)
    {
      if (referencedAssemblyNames.Contains(referenceAssemblyName))
        return null;
      var platformInfo = myPlatformManager.GetPlatformInfo(myProject.PlatformID);
      if (platformInfo != null)
      {
        var referencePath = referencePathFunc(platformInfo);
        if (!referencePath.IsNullOrEmpty())
          return new ProjectToAssemblyReferenceDescriptor(new AssemblyNameInfo(referenceAssemblyName), referencePath);
      }

      return null;
    }

    [CanBeNull]
    private IProjectReferenceDescriptor CreateReferenceToVisualBasicIfNecessary(JetHashSet<string> referencedAssemblyNames)
    {
      if (myProject.DefaultLanguage != ProjectLanguage.VBASIC)
        return null;
      return CreateReferenceIfNotExists(referencedAssemblyNames, "Microsoft.VisualBasic", platformInfo => platformInfo.MicrosoftVisualBasicPath);
    }

    /// <summary>
    /// Unlike the grouped path, this resolves and updates at once on the calling thread. It does so
    /// only when the manager derives from VsProjectReferenceManagerBase.
    /// </summary>
    public void UpdateReferencesAfterBuild()
    {
      if (myReferenceManager as VsProjectReferenceManagerBase == null) 
        return;
      var resolvedReferences = myProjectModelSynchronizer.TryResolveAssemblyReferencesUsingMsBuild(this);
      UpdateProjectReferences(resolvedReferences);
    }

    private static bool IsVBSmartdDeviceProject(IVsHierarchy vsHierarchy)
    {
      return MSBuildProjectUtil.GetProjectTypeGuids(VsHierarchyEx.GetProjectTypeGuidsString(vsHierarchy)).Contains(ProjectTypesGuid.VBSmartDevice);
    }

    /// <summary>
    /// Projects with an unknown default language and WinJS projects are always treated as having no
    /// standard library. For all others the hierarchy's NoStdLib property decides, defaulting to
    /// false.
    /// </summary>
    private bool NoStdLib([NotNull] IVsHierarchy vsHierarchy)
    {
      if (myProject.DefaultLanguage == ProjectLanguage.UNKNOWN)
        return true;

      if (myProject.IsWinJSProjectKind())
        return true;
      
      return vsHierarchy.GetBoolValue("NoStdLib", false);
    }


    /// <summary>
    /// Reaching the finalizer means Dispose was not called; the lifetime is still terminated so
    /// that its subscriptions are released.
    /// </summary>
    ~VSProjectInfo()
    {
      Logger.LogError("VSProjectInfo for {0} has not been disposed of", myProject.Name);
      Dispose();
    }

    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Subscribes to import additions and removals through a lifetime bracket, so the handlers are
    /// detached when the lifetime ends. Failures while reading the automation events are logged and
    /// swallowed, leaving the project without import tracking.
    /// </summary>
    public void BindImportsChangedEvents()
    {
      var vsProject = GetExtProject();
      VSProject vsProject2 = null;
      if (vsProject != null) vsProject2 = vsProject.Object as VSProject;
      if (vsProject2 != null)
      {
        myLifetimeDefinition.Lifetime.AddAction(() => vsProject2 = null);

        try
        {
          var projectEvents = vsProject2.Events;
          if (projectEvents != null)
          {
            try
            {
              var importsEvents = projectEvents.ImportsEvents;
              if (importsEvents != null)
              {
                myLifetimeDefinition.Lifetime.AddBracket(() => importsEvents.ImportAdded += HandleImportsChanged,
                                                        () => importsEvents.ImportAdded -= HandleImportsChanged);
                myLifetimeDefinition.Lifetime.AddBracket(() => importsEvents.ImportRemoved += HandleImportsChanged,
                                                        () => importsEvents.ImportRemoved -= HandleImportsChanged);
              }
            }
            catch (Exception ex)
            {
              Logger.LogExceptionSilently(ex);
            }
          }
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }
    }

    /// <summary>
    /// The import name is ignored; the build settings manager gets the current hierarchy and
    /// project properties so it can refresh them.
    /// </summary>
    private void HandleImportsChanged(string bstrimport)
    {
      myProjectModelSynchronizer.BuildSettingsManager.HandleImportsChanged(VsHierarchy, Project.ProjectProperties);
    }
  }
}
