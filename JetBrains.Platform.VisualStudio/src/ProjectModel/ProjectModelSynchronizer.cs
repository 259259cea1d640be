/*
 * Keeps a solution-wide project model in step with the Visual Studio solution hierarchy and
 * answers lookups between the two. The central shared state is myVsHierarchyToProjectInfoMap,
 * which pairs each IVsHierarchy with a VSProjectInfo wrapping a model project; lookups in both
 * directions, from hierarchy item to model item and back, go through it. When the VS solution
 * manager owns the solution, queued load tasks enumerate every hierarchy, build descriptors with
 * myDescriptionBuilder, create or update projects through myUpdater and bind them into the map.
 * Follow-up tasks then tidy stale projects, WinJS content, the misc files project and references.
 * Later IDE events (add, remove, rename, reparent, save, configuration change) arrive through
 * public handlers that rebuild descriptors or change items, mostly under the write lock inside a
 * batch change cookie, and at the end of the lifetime every mapping is disposed and its project
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.impl;
using JetBrains.ProjectModel.impl.SpecialFiles;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.MSBuild;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.ProjectModel.Update;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Infra;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.ProjectModel.PropertiesExtender;
using Microsoft.VisualStudio.Shell.Interop;
using VSLangProj;
using VSLangProj2;
using VSLangProj80;
using EnvDTE;
using Project = EnvDTE.Project;
using VSITEMID = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSITEMID;
using IVsRunningDocumentTable = JetBrains.VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable;
using IVsSolution = Microsoft.VisualStudio.Shell.Interop.IVsSolution;
using VsConstants = Microsoft.VisualStudio.VSConstants;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Three virtual hooks, EnsureProjectSync, EnsureProjectLoadedAndSync and
  /// TryResolveAssemblyReferencesUsingMsBuildInternal, do nothing or return null here, so a
  /// subclass decides whether lookups force loading and whether MSBuild supplies reference paths.
  /// </summary>
  [SolutionInstanceComponent]
  public class ProjectModelSynchronizer
  {
    /// <summary>
    /// Supplies SolutionLoadState, which picks the load-time plan and gates EnsureProjectSync and
    /// background loading; the constructor also compares it with the solution owner to decide
    /// whether load-time wiring happens at all.
    /// </summary>
    [NotNull]
    private readonly VSSolutionManager mySolutionManager;

    /// <summary>
    /// The injected ISolution, cast unconditionally in the constructor, so any other ISolution
    /// implementation throws InvalidCastException there.
    /// </summary>
    private readonly SolutionElement mySolution;

    /// <summary>
    /// Built in the constructor rather than injected. Pairs hierarchies with VSProjectInfo objects
    /// and hierarchy items with SDK modules; in this class every addition and removal happens under
    /// the write lock, and the lifetime action empties it.
    /// </summary>
    protected readonly VsHierarchyToProjectInfoMap myVsHierarchyToProjectInfoMap;

    protected readonly IShellLocks myLocks;

    private readonly IVsExternalFilesManager myVsExternalFilesManager;

    private readonly IVsRunningDocumentTable myVsRunningDocumentTable;

    protected readonly IVsSolution myVsSolution;

    private readonly PlatformManager myPlatformManager;

    private readonly VsRunningDocumentTableEvents myVsRunningDocumentTableEvents;

    private readonly SpecialFilesManager mySpecialFilesManager;

    private readonly BizTalkReferencesHelper myBizTalkReferencesHelper;

    private readonly VsProjectReferenceManagerFactory myVsProjectReferenceManagerFactory;

    protected readonly IVsEnvironmentInformation myVsEnvironmentInformation;

    private readonly IProjectFileExtensions myProjectFileExtensions;

    private readonly IModuleReferenceResolveManager myModuleReferenceResolveManager;
    
    private readonly ISolutionLoadTasksScheduler myScheduler;

    /// <summary>
    /// Passed to the delayed and queued actions: the retry of reference updates, deferred WinJS
    /// fixes and queued build settings refreshes.
    /// </summary>
    private readonly Lifetime myLifetime;

    /// <summary>
    /// Every project creation or update in this class goes through UpdateOrCreateProject; it can
    /// return a different object than the project already bound, and callers check for that with
    /// ReferenceEquals.
    /// </summary>
    private readonly ProjectModelUpdater myUpdater;
    
    private readonly ProjectReferenceFactory myProjectReferenceFactory;
    
    /// <summary>
    /// Turns a hierarchy into an IProjectDescriptor; BuildDescriptor returns a pair whose First is
    /// the descriptor (null when none can be built) and whose Second is used as the flag saying the
    /// built properties are correct.
    /// </summary>
    private readonly ProjectModelDescriptionBuilder myDescriptionBuilder;
    
    private readonly ISettingsStore mySettingsStore;

    private readonly SdkReferencesManager mySdkReferencesManager;

    private readonly IAssemblyFactory myAssemblyFactory;

    private readonly IFrameworkDetectionHelper myFrameworkDetectionHelper;

    private readonly UnloadedProjectSupportManager myUnloadedProjectSupportManager;

    private readonly VsLocalizer myLocalizer;

    private readonly SdkReferenceFactory mySdkReferenceFactory;

    private readonly ProjectFileDataCache myProjectFileDataCache;
    
    private readonly ProjectReferencesProvider myReferencesProvider;

    private readonly ProjectModelPropertiesBuilder myProjectModelPropertiesBuilder;

    /// <summary>
    /// Read straight from the description builder; nothing is counted here.
    /// </summary>
    internal ProjectModelStatistics Statistics
    {
      get { return myDescriptionBuilder.Statistics; }
    }

    private VSBuildSettingsManager myBuildSettingsManager;
    /// <summary>
    /// Assigned once in the constructor through the private setter and used to refresh the mscorlib
    /// reference after a project is created or updated.
    /// </summary>
    public VSBuildSettingsManager BuildSettingsManager
    {
      get { return myBuildSettingsManager; }
      private set { myBuildSettingsManager = value; }
    }

    /// <summary>
    /// Of the parameters only platformManager is checked for null, and only after several fields
    /// are already assigned; other NotNull-annotated arguments are stored as given.
    /// </summary>
    public ProjectModelSynchronizer([NotNull] ISolutionLoadTasksScheduler scheduler, Lifetime lifetime, [NotNull] ISolution solution, [NotNull] IShellLocks locks,
                                    [NotNull] IVsSolution vsSolution, IVsExternalFilesManager vsExternalFilesManager, IVsRunningDocumentTable vsRunningDocumentTable,
                                    PlatformManager platformManager, VsRunningDocumentTableEvents vsRunningDocumentTableEvents,
                                    SpecialFilesManager specialFilesManager,
                                    BizTalkReferencesHelper bizTalkReferencesHelper, VsProjectReferenceManagerFactory vsProjectReferenceManagerFactory,
                                    IVsEnvironmentInformation vsEnvironmentInformation, IProjectFileExtensions projectFileExtensions, IModuleReferenceResolveManager moduleReferenceResolveManager,
                                    VSSolutionManager solutionManager, ProjectModelUpdater updater, ProjectModelDescriptionBuilder descriptionBuilder, ISettingsStore settingsStore, ProjectReferenceFactory projectReferenceFactory, IAssemblyFactory assemblyFactory, SdkReferencesManager sdkReferencesManager, VSBuildSettingsManager buildSettingsManager, IFrameworkDetectionHelper frameworkDetectionHelper, UnloadedProjectSupportManager unloadedProjectSupportManager, VsLocalizer localizer, SdkReferenceFactory sdkReferenceFactory, PropertiesExtenderProviderManager extenderProviderManager,
                                    ProjectFileDataCache projectFileDataCache, ProjectReferencesProvider referencesProvider, ProjectModelPropertiesBuilder projectModelPropertiesBuilder)
    {
      mySolutionManager = solutionManager;
      myScheduler = scheduler;
      myLifetime = lifetime;
      myUpdater = updater;
      myDescriptionBuilder = descriptionBuilder;
      myModuleReferenceResolveManager = moduleReferenceResolveManager;
      mySettingsStore = settingsStore;
      myProjectReferenceFactory = projectReferenceFactory;
      myAssemblyFactory = assemblyFactory;
      mySdkReferencesManager = sdkReferencesManager;

      if (platformManager == null) throw new ArgumentNullException("platformManager");
      mySolution = (SolutionElement) solution;
      myLocks = locks;
      myVsExternalFilesManager = vsExternalFilesManager;
      myVsRunningDocumentTable = vsRunningDocumentTable;
      myVsSolution = vsSolution;


      myPlatformManager = platformManager;
      myVsRunningDocumentTableEvents = vsRunningDocumentTableEvents;
      mySpecialFilesManager = specialFilesManager;
      myBizTalkReferencesHelper = bizTalkReferencesHelper;
      myVsProjectReferenceManagerFactory = vsProjectReferenceManagerFactory;
      myVsEnvironmentInformation = vsEnvironmentInformation;
      myProjectFileExtensions = projectFileExtensions;

      myVsHierarchyToProjectInfoMap = new VsHierarchyToProjectInfoMap(myLocks, localizer);
      BuildSettingsManager = buildSettingsManager;
      myFrameworkDetectionHelper = frameworkDetectionHelper;
      myUnloadedProjectSupportManager = unloadedProjectSupportManager;
      myLocalizer = localizer;
      mySdkReferenceFactory = sdkReferenceFactory;
      myProjectFileDataCache = projectFileDataCache;
      myReferencesProvider = referencesProvider;
      myProjectModelPropertiesBuilder = projectModelPropertiesBuilder;

      // Load-time wiring runs only when the VS solution manager owns this solution; otherwise the
      // instance only answers lookups and handles events, though the lifetime cleanup below is
      // registered either way.
      if (((SolutionElement) solution).SolutionOwner == solutionManager)
      {
        // Property extenders stay disallowed until the "Allow Extenders" task, queued to run when
        // idle on background, switches them back on.
        extenderProviderManager.ExtendersAllowed.SetValue(false);
        
        Init_SaveProjectOrSolution(lifetime, solution);

        myScheduler.EnqueueTask(new SolutionLoadTask("Scan Hierarchies On SolutionOpen", SolutionLoadTaskKinds.SolutionIsReady, ScanHierarchiesOnSolutionOpen));
        myScheduler.EnqueueTask(new SolutionLoadTask("Allow Extenders", SolutionLoadTaskKinds.WhenIdleOnBackground, () => extenderProviderManager.ExtendersAllowed.SetValue(true)));
      }
      // At lifetime end each known binding is torn down through RemoveMapping, which disposes the
      // VSProjectInfo, removes a still-valid model project and drops the map entry.
      lifetime.AddAction(() => IShellLocksEx.ExecuteWithReadLock(locks, () =>
      {
        foreach (var info in myVsHierarchyToProjectInfoMap.GetAllInfos())
          RemoveMapping(info.Key, info.Value);
      }));
    }

    /// <summary>
    /// Chooses the load plan from the solution state at the moment this task runs. If the solution
    /// is already Opened, two scans are queued: one at SolutionIsReady without forced reference
    /// update or change-manager notification, then one at BeforeStatementCompletion that notifies
    /// and is followed by cleanup tasks. Otherwise a single SolutionIsReady scan with forced
    /// reference update and notification is followed by the follow-up tasks. Each scan only handles
    /// hierarchies that are still unmapped, so the second scan picks up what the first left
    /// unbound.
    /// </summary>
    private void ScanHierarchiesOnSolutionOpen()
    {
      var solutionLoadState = mySolutionManager.SolutionLoadState;

      if (solutionLoadState == SolutionLoadStates.Opened)
      {
        myScheduler.EnqueueTask(new SolutionLoadTask("Update Project References", SolutionLoadTaskKinds.SolutionIsReady, ()=>ScanHierarchiesOnOpen(SolutionLoadTaskKinds.SolutionIsReady, mySolutionManager.SolutionLoadState, false, UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY)));
        myScheduler.EnqueueTask(new SolutionLoadTask("Update Project References", SolutionLoadTaskKinds.BeforeStatementCompletion,
          () =>
            {
              ScanHierarchiesOnOpen(SolutionLoadTaskKinds.BeforeStatementCompletion, mySolutionManager.SolutionLoadState, false, UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION);
              // Enqueued from inside the task, after the scan above has already enqueued its
              // per-hierarchy creation tasks with the same kind.
              myScheduler.EnqueueTask(new SolutionLoadTask("Remove redundant projects", SolutionLoadTaskKinds.BeforeStatementCompletion, RemoveRedundantProjects));
              // Passing true applies the WinJS fix inside this task; the other branch passes
              // false, which defers it by one second.
              myScheduler.EnqueueTask(new SolutionLoadTask("Fix WinJs projects", SolutionLoadTaskKinds.BeforeStatementCompletion, () => FixWinJsProjectsContent(true)));
              myScheduler.EnqueueTask(new SolutionLoadTask("Update misc files project", SolutionLoadTaskKinds.BeforeStatementCompletion, ResetMiscFiles));
              myScheduler.EnqueueTask(new SolutionLoadTask("Update Project References", SolutionLoadTaskKinds.BeforeStatementCompletion, ScheduleUpdateProjectReferences));
            }));
      }
      else {
        myScheduler.EnqueueTask(new SolutionLoadTask("Update Project References", SolutionLoadTaskKinds.SolutionIsReady,
          () =>
            {
              ScanHierarchiesOnOpen(SolutionLoadTaskKinds.SolutionIsReady, mySolutionManager.SolutionLoadState, false, UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_REFERENCE_UPDATE | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION);
              myScheduler.EnqueueTask(new SolutionLoadTask("Fix WinJs projects", SolutionLoadTaskKinds.BeforeStatementCompletion, ()=>FixWinJsProjectsContent(false)));
              // Per-project reference updates are scheduled at SolutionIsReady here, whereas the
              // Opened branch schedules them at BeforeStatementCompletion.
              myScheduler.EnqueueTask(new SolutionLoadTask("Update Project References", SolutionLoadTaskKinds.SolutionIsReady, ScheduleUpdateProjectReferences));
              myScheduler.EnqueueTask(new SolutionLoadTask("Update misc files project", SolutionLoadTaskKinds.BeforeStatementCompletion, ResetMiscFiles));
            }));
      }
    }

    /// <summary>
    /// Called from OnAddHierarchy on request; updates every mapped project, not only the newly
    /// added one. With the MSBuild setting off, refs is null and that null is what
    /// UpdateProjectReferences receives.
    /// </summary>
    private void UpdateAllProjectReferences()
    {
      using (myLocks.UsingReadLock())
      {
        foreach (var project in myVsHierarchyToProjectInfoMap.GetAllProjectInfos())
        {
          var refs = TryResolveAssemblyReferencesUsingMsBuild(project);
          project.UpdateProjectReferences(refs);
        }
      }
    }

    /// <summary>
    /// Re-reads a mapped project's build settings from its hierarchy and applies them through the
    /// updater. Returns the builder's Second flag, or true without doing anything when the project
    /// is invalid, unmapped or its hierarchy yields no descriptor.
    /// </summary>
    private bool RefreshBuildSettings(IProject project, bool notifyChangeManager)
    {
      using (myLocks.UsingReadLock())
      {
        if (!project.IsValid()) return true;
        var vsProject = GetProjectInfoByProject(project);
        if (vsProject == null) return true;

        // With notifyChangeManager false, UpdateFlags.DEFAULT is OR-ed in instead of
        // FORCE_CHANGE_MANAGER_NOTIFICATION.
        var updateFlags = UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | 
                          (notifyChangeManager ? UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION : UpdateFlags.DEFAULT);
        var vsHierarchy = vsProject.VsHierarchy;

        // The resolver maps other hierarchies the builder meets to model projects already bound in
        // the map; unbound hierarchies resolve to null.
        var descriptorAndFlag = myDescriptionBuilder.BuildDescriptor(vsHierarchy, updateFlags,
          hierarchy =>
            {
              var info = TryGetProjectInfoByHierarchy(hierarchy);
              return info != null ? info.Project : null;
            });
        var descriptor = descriptorAndFlag.First;

        if (descriptor == null)
        {
          Logger.LogMessage("Project went off while refreshing build settings");
          return true;
        }

        var newProject = myUpdater.UpdateOrCreateProject(descriptor, updateFlags);
        if (!ReferenceEquals(newProject, project))
        {
          // project type was changed and project was re-created, unprocess it and reprocess with known hierarchy
          RemoveMapping(vsHierarchy, vsProject);
          // The second pass uses the same full flag set as a first load, so the re-created project
          // gets build settings, references and change notification as if newly added.
          updateFlags = UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_REFERENCE_UPDATE | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION;
          descriptorAndFlag = myDescriptionBuilder.BuildDescriptor(vsHierarchy, updateFlags,
            hierarchy =>
              {
                var info = TryGetProjectInfoByHierarchy(hierarchy);
                return info != null ? info.Project : null;
              });
          descriptor = descriptorAndFlag.First;

          if (descriptor != null)
          {
            var newModelProject = myUpdater.UpdateOrCreateProject(descriptor, updateFlags);
            BindToVsHierarchyAndFillProjectContent(vsHierarchy, newProject, true);
          }
        }

        // Runs in both the normal and the re-created case, on the project the updater returned.
        BuildSettingsManager.RefreshMscorlibReference(newProject);

        return descriptorAndFlag.Second;
      }

    }

    /// <summary>
    /// Queues one SolutionIsReady task per project mapped at this moment; projects mapped later are
    /// not covered. Each task checks validity under a read lock, resolves references and updates
    /// them; when the update reports a count of 0, one retry is queued 50 ms later on the same
    /// lifetime, which again checks that the project is valid and still mapped.
    /// </summary>
    private void ScheduleUpdateProjectReferences()
    {
      using (myLocks.UsingReadLock())
      {
        foreach (var vsProjectInfo in myVsHierarchyToProjectInfoMap.GetAllProjectInfos())
        {
          myScheduler.EnqueueTask(
            new SolutionLoadTask(string.Format("Update Project References for {0}", vsProjectInfo.Project.Name), SolutionLoadTaskKinds.SolutionIsReady, () =>
              {
                using (myLocks.UsingReadLock())
                {
                  var project = vsProjectInfo.Project;
                  if (!project.IsValid()) return;
                  var refs = TryResolveAssemblyReferencesUsingMsBuild(vsProjectInfo);
                  int count = vsProjectInfo.UpdateProjectReferences(refs);
                  if (count == 0)
                    IThreadingEx.QueueAt(myLocks, myLifetime, string.Format("Reupdate project references of {0}", project.Name), TimeSpan.FromMilliseconds(50),
                      () => IShellLocksEx.ExecuteWithReadLock(myLocks, () =>
                      {
                        if (!project.IsValid()) return;
                        var projectInfo = GetProjectInfoByProject(project);
                        if (projectInfo == null) return;
                        var modulePaths = TryResolveAssemblyReferencesUsingMsBuild(vsProjectInfo);
                        projectInfo.UpdateProjectReferences(modulePaths);

                      }));
                }
              }));
        }
      }
    }

    /// <summary>
    /// Removes model projects that no hierarchy claims, keeping SDK modules and solution folders.
    /// Candidates are collected under the read lock; the write lock and batch cookie are taken only
    /// when there is at least one, and a candidate that is no longer valid when reached is skipped.
    /// </summary>
    private void RemoveRedundantProjects()
    {
      using (myLocks.UsingReadLock())
      {
        var projects = mySolution.GetAllProjects();
        // Capacity is the total project count, an upper bound on the candidates.
        var candidatesToRemove = new List<IProject>(projects.Count);
        foreach (IProject project in projects)
        {
          var kind = project.ProjectKind;

          if (kind == ProjectKind.SDK_MODULE) // keeping SDK projects
            continue;

          if (kind == ProjectKind.SOLUTION_FOLDER) // keeping existing Solution folder projects
            continue;

          var info = myVsHierarchyToProjectInfoMap.TryGetProjectInfoByProject(project);
          if (info == null)
            candidatesToRemove.Add(project);
        }

        if (candidatesToRemove.Any())
        {
          using (myLocks.UsingWriteLock())
          {
            using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
            {
              foreach (var project in candidatesToRemove)
              {
                if (!project.IsValid())
                  continue;
                ((ProjectItemBase) project).DoRemove();
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// The projects to fix are chosen now, under the read lock. With executeImmediately the fix
    /// runs in this call; otherwise the same list is fixed one second later under a read lock bound
    /// to myLifetime, and FixWinJsProjectContent skips projects that became invalid or unmapped
    /// meanwhile. All fixes in one call share a single batch change cookie.
    /// </summary>
    private void FixWinJsProjectsContent(bool executeImmediately)
    {
      using (myLocks.UsingReadLock())
      {
        var projectsToFix = mySolution.GetAllProjects().Where(IsWinJsProjectWithoutContent).ToList();
        if (projectsToFix.Any())
        {
          Action action = () =>
          {
            using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
              foreach (var project in projectsToFix)
                FixWinJsProjectContent(project);
          };
          if (executeImmediately)
            action();
          else
            IThreadingEx.QueueAt(myLocks, myLifetime, GetType() + "::FixWinJsProjectsContent deferred", 
              TimeSpan.FromSeconds(1), () => IShellLocksEx.ExecuteWithReadLock(myLocks, action));
        }
      }
    }

    /// <summary>
    /// Enumerates all projects in the solution, builds descriptors for hierarchies not yet mapped
    /// and queues one creation task per hierarchy with the given task kind. Each task re-checks the
    /// map before creating, because OnAddHierarchy or another scan may have bound the hierarchy
    /// first; an already bound hierarchy is left untouched.
    /// </summary>
    private void ScanHierarchiesOnOpen(SolutionLoadTaskKinds solutionLoadTaskKinds, SolutionLoadStates solutionLoadState, bool needPopulateReferences, UpdateFlags updateFlags)
    {
      IEnumHierarchies hierEnum;
      var projectType = Guid.Empty;
      // The type GUID only matters with EPF_MATCHTYPE, so an empty one suffices with
      // EPF_ALLPROJECTS; a failing HRESULT goes to HResultHelpers.Assert with the message.
      HResultHelpers.Assert(myVsSolution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_ALLPROJECTS, ref projectType, out hierEnum), "Failed to enum the loaded-in-solution items.");
      // The hash set drops any hierarchy the enumerator yields more than once.
      var hierarchies = EnumerableExJet.ToHashSet(VSProjectUtil.Enumerate(hierEnum));

      Dictionary<IVsHierarchy, Pair<IProjectDescriptor, bool>> descriptors;
      using (myLocks.UsingReadLock())
      {
        // Unlike the other descriptor builds in this class, no resolver for other hierarchies is
        // passed.
        descriptors = myDescriptionBuilder.BuildDescriptors(hierarchies.Where(x => myVsHierarchyToProjectInfoMap.TryGetProjectInfoByHierarchy(x) == null), updateFlags, null);
      }
      foreach (var item in descriptors)
      {
        var hierarchy = item.Key;
        var descriptor = item.Value.First;
        var arePropertiesCorrect = item.Value.Second;

        myScheduler.EnqueueTask(new SolutionLoadTask("Create project for " + descriptor.Name, solutionLoadTaskKinds,
          () =>
            {
              using (myLocks.UsingReadLock())
              {
                if (myVsHierarchyToProjectInfoMap.TryGetProjectInfoByHierarchy(hierarchy) == null)
                  {
                    var vsProjectInfo = CreateProject(hierarchy, descriptor, updateFlags, needPopulateReferences);
                    // A later build settings refresh is queued only when the builder flagged the
                    // properties as not correct and the flags ask for change-manager notification;
                    // it runs in the DuringDynamicProjectModelRebuild phase, under a read lock
                    // taken then or queued for later.
                    var shouldAcquireBatchModeBusyCookie = !arePropertiesCorrect && updateFlags.NotifyChangeManager();
                    if (shouldAcquireBatchModeBusyCookie)
                    {
                      var taskName = string.Format("Refresh project {0} build settings after solution is loaded", vsProjectInfo.Project.Name);

                      myScheduler.EnqueueTask(new SolutionLoadTask(taskName, SolutionLoadTaskKinds.DuringDynamicProjectModelRebuild, () =>
                      {
                        IShellLocksEx.ExecuteOrQueueReadLock(myLocks, myLifetime, taskName, 
                          () => RefreshBuildSettings(vsProjectInfo.Project, true));
                      }));
                    }
                  }
              }
            }));
      }
    }

    /// <summary>
    /// Null when the project has no hierarchy mapping.
    /// </summary>
    [CanBeNull]
    public VSProjectInfo GetProjectInfoByProject([NotNull] IProject project)
    {
      return myVsHierarchyToProjectInfoMap.TryGetProjectInfoByProject(project);
    }

    /// <summary>
    /// Throwing variant for callers that need a result; mapping failures go to OnError.Throw.
    /// </summary>
    [NotNull]
    public IProjectModelElement GetProjectItemByHierarchyItem([NotNull] VsHierarchyItem hitem, bool lookInReferences)
    {
      return GetProjectItemByHierarchyItemCore(hitem, lookInReferences, OnError.Throw);
    }

    /// <summary>
    /// Null-returning variant; mapping failures go to OnError.Ignore and yield null.
    /// </summary>
    [CanBeNull]
    public IProjectModelElement TryGetProjectItemByHierarchyItem([NotNull] VsHierarchyItem hitem, bool lookInReferences)
    {
      return GetProjectItemByHierarchyItemCore(hitem, lookInReferences, OnError.Ignore);
    }

    /// <summary>
    /// Tries in order: the solution item maps to the solution; otherwise the item's hierarchy must
    /// map to a project, and the root item maps to that project. An item with a path maps to the
    /// item at that path in its own project, then to the first item at that path anywhere in the
    /// solution. With lookInReferences a reference node maps through its automation Reference
    /// object, then through its default property as a module reference. Anything left over goes to
    /// onerror and yields null.
    /// </summary>
    [CanBeNull]
    private IProjectModelElement GetProjectItemByHierarchyItemCore([NotNull] VsHierarchyItem hitem, bool lookInReferences, [NotNull] OnError onerror)
    {
      if (hitem == null) throw new ArgumentNullException("hitem");

      if (hitem.IsSolutionHierarchyItem())
      {
        mySolution.AssertIsValid();
        return mySolution;
      }
      else
      {
        var hierarchy = hitem.Hierarchy;
        // The sync hook is called only once the solution is fully Opened; during load the map is
        // used as it stands.
        if (mySolutionManager.SolutionLoadState == SolutionLoadStates.Opened)
          EnsureProjectSync(hierarchy);

        var info = TryGetProjectInfoByHierarchy(hierarchy);
        if (info == null)
        {
          var exception = new InvalidOperationException("Could not map to the Project Model. The hierarchy of the item does not correspond to the Solution or any known project.");
          onerror.Handle(exception);
          return null;
        }
        else if (hitem.IsRootItem)
        {
          return info.Project;
        }
        else
        {
          var path = hitem.TryGetFileSystemPath();
          if (path != null)
          {
            var result = info.Project.FindProjectItemByLocation(path);
            if (result != null)
            {
              return result;
            }

            // Fallback when the mapped project has no item at that path: the first item at the
            // same location anywhere in the solution.
            result = mySolution.FindProjectItemsByLocation(path).FirstOrDefault();
            if (result != null)
            {
              return result;
            }
          }

          if (lookInReferences)
          {
            // VSHPROPID_ExtObject gives the automation object; only VSLangProj Reference objects
            // are handled by this branch.
            var reference = hitem.GetProperty<object>(VSHPROPID.VSHPROPID_ExtObject) as Reference;
            if (reference != null)
            {
              var vsReferenceManager = info.ReferenceManager as ProjectReferenceManager;
              if (vsReferenceManager != null)
              {
                // The MSBuild-resolved paths are passed along; they are null whenever the MSBuild
                // setting is off.
                var referenceDescriptor = vsReferenceManager.CreateReferenceDescriptor(reference, this, TryResolveAssemblyReferencesUsingMsBuild(info));
                if (referenceDescriptor != null)
                {
                  var result = myUpdater.FindProjectReference(info.Project, referenceDescriptor);
                  if (result != null)
                  {
                    return result;
                  }
                }
              }
            }

            // for folder references
            var defaultProperty = VsSdkReferencesUtil.GetDefaultProperty(hitem);
            // The default property string is looked up as a module reference of the mapped
            // project.
            if (defaultProperty != null)
            {
              var result = info.Project.GetModuleReference(defaultProperty);
              if (result != null)
              {
                return result;
              }
            }
          }

          var exception = new InvalidOperationException("Could not map to the Project Model. The hierarchy of the item maps to a known project, but there is no information on such an item under that project.");
          onerror.Handle(exception);
          return null;
        }
      }
    }

    /// <summary>
    /// Hook invoked before a hierarchy lookup while the solution is Opened; empty here.
    /// </summary>
    protected virtual void EnsureProjectSync(IVsHierarchy hitem)
    {
    }

    /// <summary>
    /// Reads the application-wide UseMsBuildToObtainProjectReferences setting on every call and
    /// returns null when it is off; otherwise defers to the virtual method, which in this class
    /// also returns null. Callers hand the result straight to UpdateProjectReferences or
    /// CreateReferenceDescriptor.
    /// </summary>
    public List<string> TryResolveAssemblyReferencesUsingMsBuild(VSProjectInfo projectInfo)
    {
      if (!mySettingsStore
        .BindToContextTransient(ContextRange.ApplicationWide)
        .GetValue((ProjectModelSynchronizerSettings s) => s.UseMsBuildToObtainProjectReferences))
        return null;

      return TryResolveAssemblyReferencesUsingMsBuildInternal(projectInfo);
    }

    protected virtual List<string> TryResolveAssemblyReferencesUsingMsBuildInternal(VSProjectInfo projectInfo)
    {
      return null;
    }

    /// <summary>
    /// Returns the existing project file for the item if there is one, else tries, in order, a
    /// non-member item, a misc files item and finally a special file under a mapped hierarchy; null
    /// when none applies. An existing folder or other non-file element does not count as found.
    /// </summary>
    [CanBeNull]
    public IProjectFile TryGetOrCreateProjectItemByHierarchyItem([NotNull] VsHierarchyItem hitem)
    {
      if (hitem == null) throw new ArgumentNullException("hitem");

      var existingProjectModelFile = TryGetProjectItemByHierarchyItem(hitem, false) as IProjectFile;
      if (existingProjectModelFile != null) return existingProjectModelFile;

      var file = TryGetOrCreateProjectItemByHierarchyItem_NonMemberItem(hitem);
      if (file != null) return file;

      file = TryGetOrCreateProjectItemByHierarchyItem_MiscFile(hitem);
      if (file != null) return file;

      // should handle this after dealing with the non-member and misc project cases
      file = TryGetOrCreateProjectItemByHierarchyItem_SpecialFileAwaitingEvents(hitem);
      if (file != null) return file;

      return null;
    }

    /// <summary>
    /// Only for items under a mapped hierarchy that have a path; the path goes to the special files
    /// manager although no project item exists for it.
    /// </summary>
    private IProjectFile TryGetOrCreateProjectItemByHierarchyItem_SpecialFileAwaitingEvents(VsHierarchyItem hitem)
    {
      if (myVsHierarchyToProjectInfoMap.TryGetProjectInfoByHierarchy(hitem.Hierarchy) == null) return null;

      var path = hitem.TryGetFileSystemPath();
      if (path == null) return null;

      return mySpecialFilesManager.CreateSpecialFile(path);
    }

    [CanBeNull]
    private IProjectFile TryGetOrCreateProjectItemByHierarchyItem_MiscFile(VsHierarchyItem hitem)
    {
      var vsproj = hitem.Hierarchy as IVsProject;
      if (vsproj == null ||
          !hitem.Hierarchy.IsMiscFilesHierarchy(myLocalizer)) return null;

      var path = hitem.GetPath();
      if (String.IsNullOrEmpty(path)) return null;

      // A one-entry map from the misc files project to its single path, fed to HandleAdd with
      // files set, so the file enters the model by the same route as an IDE add event before the
      // lookup is retried.
      var miscFilesProject = new OneToSetMap<IVsProject, string> {{vsproj, path}};
      HandleAdd(miscFilesProject, true);

      // after we've got the misc files project, we should fall back to default behavior for searching the project item
      return TryGetProjectItemByHierarchyItem(hitem, false) as IProjectFile;
    }

    /// <summary>
    /// Maps a non-member item by its path: no project item at that path gives a new special file,
    /// exactly one gives that item if it is a file (null for a folder), and several are logged and
    /// give the first that is a file.
    /// </summary>
    [CanBeNull]
    private IProjectFile TryGetOrCreateProjectItemByHierarchyItem_NonMemberItem(VsHierarchyItem hitem)
    {
      // try to represent non-member items using special file abstraction
      if (!hitem.IsNonMemberItem()) return null;

      var path = hitem.TryGetFileSystemPath();
      if (path == null)
      {
        Logger.LogException(new InvalidOperationException("The non-member hierarchy item does not have a path."));
        return null;
      }

      var items = mySolution.FindProjectItemsByLocation(path);
      switch (items.Count)
      {
        case 0: 
          {
            return mySpecialFilesManager.CreateSpecialFile(path);
          }
        case 1:
          {
            return items.First() as IProjectFile;
          }
        default:
          var exception = new LoggerException("Info: there're multiple project items for the location of the hierarchy item.");
          Logger.LogException(exception);
          var result = items.OfType<IProjectFile>().FirstOrDefault(); // first non-null (because project folders can become nulls of IProjectFile type)
          return result;
      }
    }

    /// <summary>
    /// Looks a hierarchy up in the map. The map can return an info whose stored hierarchy is a
    /// different object from the one passed in; for the misc files hierarchy the info is then
    /// switched to the passed object and its map entry removed and re-added under the write lock.
    /// Other hierarchies are returned as found.
    /// </summary>
    [CanBeNull]
    private VSProjectInfo TryGetProjectInfoByHierarchy(IVsHierarchy vsHierarchy)
    {
      var result = myVsHierarchyToProjectInfoMap.TryGetProjectInfoByHierarchy(vsHierarchy);
      if (result == null) return null;

      if(!ReferenceEquals(result.VsHierarchy, vsHierarchy) && vsHierarchy.IsMiscFilesHierarchy(myLocalizer))
      {
        using (myLocks.UsingWriteLock())
        {
          result.SetVsHierarchy(vsHierarchy);
          myVsHierarchyToProjectInfoMap.RemoveHierarchy(vsHierarchy, result);
          myVsHierarchyToProjectInfoMap.AddHierarchy(vsHierarchy, result);
        }
      }
      return result;
    }

    /// <summary>
    /// Walks up from the item to the nearest project that has a hierarchy mapping. A mapped project
    /// is returned at once; an SDK module is replaced by the owner of its first reference when that
    /// owner is a project; otherwise the walk moves on to the project's parent folder. Example: a
    /// file in an unmapped SDK module referenced from mapped project P yields P. Null when the walk
    /// runs out of projects.
    /// </summary>
    [CanBeNull]
    public IProject GetContainingProjectMappedToHierarchy([NotNull] IProjectItem projectItem)
    {
      if (projectItem == null) throw new ArgumentNullException("projectItem");
      for (IProjectItem item = projectItem; item != null;)
      {
        IProject project = item.GetProject();
        if (project == null)
          return null;
        var projectInfo = GetProjectInfoByProject(project);
        if (projectInfo != null)
          return item.GetProject();
        var sdkModule = project as ISdkModule;
        if (sdkModule != null)
        {
          var referenceToSdk = mySdkReferencesManager.GetAllReferencesToSdkModule(sdkModule).FirstOrDefault();
          if (referenceToSdk != null)
            return referenceToSdk.OwnerModule as IProject;
        }

        item = project.ParentFolder;
      }
      return null;
    }

    [CanBeNull]
    public VsHierarchyItem TryGetHierarchyItemByProjectItem([NotNull] IProjectModelElement projectItem, bool forceBackgroundLoad)
    {
      return GetHierarchyItemByProjectItemCore(projectItem, forceBackgroundLoad, OnError.Ignore);
    }

    [NotNull]
    public VsHierarchyItem GetHierarchyItemByProjectItem([NotNull] IProjectModelElement projectModelElement, bool forceBackgroundLoad)
    {
      return GetHierarchyItemByProjectItemCore(projectModelElement, forceBackgroundLoad, OnError.Throw);
    }

    /// <summary>
    /// Project items delegate to the path-based overload with their project and location, asking
    /// for a file when the element is an IProjectFile; the solution maps to the solution hierarchy
    /// item. An item without a project, and every other element kind, goes to onerror and yields
    /// null.
    /// </summary>
    [NotNull]
    private VsHierarchyItem GetHierarchyItemByProjectItemCore([NotNull] IProjectModelElement elem, bool forceBackgroundLoad, [NotNull] OnError onerror)
    {
      if (elem == null) throw new ArgumentNullException("elem");
      if (onerror == null) throw new ArgumentNullException("onerror");

      var projectItem = elem as IProjectItem;
      if (projectItem != null)
      {
        IProject project = projectItem.GetProject();
        if (project != null)
        {
          return GetHierarchyItemByProjectItemCore(project, projectItem.Location, elem is IProjectFile, forceBackgroundLoad, onerror);
        }
      }

      var solution = elem as ISolution;
      if (solution != null)
        return myVsSolution.GetSolutionHitem();

      var exception = new InvalidOperationException("Cannot map a project model element of this type into a VS Hierarchy Item.");
      onerror.Handle(exception);
      return null;
    }

    /// <summary>
    /// Maps a project and a path to a hierarchy item. The project is first replaced by its nearest
    /// mapped container, so an SDK module resolves through the project that references it; each
    /// failed step (no mapped container, no info, no hierarchy, no item for the canonical name)
    /// reports to FOnError and returns null.
    /// </summary>
    public VsHierarchyItem GetHierarchyItemByProjectItemCore([NotNull] IProject project, [NotNull] FileSystemPath path, bool isFileExpected, bool forceBackgroundLoad, [NotNull] OnError FOnError)
    {
      if (project == null) throw new ArgumentNullException("project");
      if (path == null) throw new ArgumentNullException("path");
      if (FOnError == null) throw new ArgumentNullException("FOnError");
      
      // The double negative reduces to: load state is Opened and forceBackgroundLoad is true; only
      // then is the load hook called.
      if (!(mySolutionManager.SolutionLoadState != SolutionLoadStates.Opened || !forceBackgroundLoad))
        EnsureProjectLoadedAndSync(project);

      var correspondingVsProject = GetContainingProjectMappedToHierarchy(project);
      if (correspondingVsProject == null)
      {
        var exception = new InvalidOperationException("Could not find a .NET Platform project containing the given Project File that is mapped to a Visual Studio hierarchy.");
        FOnError.Handle(exception);
        return null;
      }

      var projectInfo = GetProjectInfoByProject(correspondingVsProject);
      if (projectInfo == null)
      {
        var exception = new InvalidOperationException("Could not get a VsProjectInfo for the .NET Platform project containing the given Project File");
        FOnError.Handle(exception);
        return null;
      }

      var hierarchy = myVsHierarchyToProjectInfoMap.TryGetHierarchyByProjectInfo(projectInfo);
      if (hierarchy == null)
      {
        var exception = new InvalidOperationException("Could not get the VS Hierarchy for the VsProjectInfo for the project containing the given project file.");
        FOnError.Handle(exception);
        return null;
      }

      // The project's own location or an empty path maps to the hierarchy root; any other path is
      // looked up by canonical name using its full path.
      if (path == project.Location ||
          path.IsEmpty)
        return hierarchy.GetRootItem();

      var result = hierarchy.FindHierarchyItemByCanonicalName(path.FullPath, isFileExpected);
      if (result == null)
      {
        var exception = new InvalidOperationException("The hierarchy failed to parse the canonical name.");
        FOnError.Handle(exception);
        return null;
      }

      return result;
    }

    protected virtual void EnsureProjectLoadedAndSync(IProject project)
    {
    }

    /// <summary>
    /// Overload keyed by the automation project object.
    /// </summary>
    public VSProjectInfo GetProjectInfoByProject(EnvDTE.Project extObject)
    {
      return myVsHierarchyToProjectInfoMap.TryGetProjectInfoByProject(extObject);
    }

    /// <summary>
    /// Null for a null argument, a project that is not also an IVsHierarchy, or an unmapped
    /// hierarchy.
    /// </summary>
    [CanBeNull]
    private IProject GetRsProjectByVsProject([CanBeNull] IVsProject vsProject)
    {
      var hierarchy = vsProject as IVsHierarchy;
      if (hierarchy != null)
      {
        var vsProjectInfo = TryGetProjectInfoByHierarchy(hierarchy);
        return vsProjectInfo == null ? null : vsProjectInfo.Project;
      }
      return null;
    }

    /// <summary>
    /// Applies IDE additions. For each project and path it finds the item id, through
    /// IsDocumentInProject for files or by canonical name for folders, then builds a descriptor for
    /// just that item and applies it, all in one batch under the write lock. Paths whose id cannot
    /// be found mark their hierarchy for a full descriptor rebuild, done after the write lock and
    /// batch are released.
    /// </summary>
    public void HandleAdd(OneToSetMap<IVsProject, string> addedItemsMap, bool files)
    {
      // A set, so each hierarchy is rebuilt at most once however many of its paths fail.
      var itemsThatRequireWaitingForVisualStudio = new JetHashSet<IVsHierarchy>();
      if (!mySolution.IsValid()) return;

      using (myLocks.UsingWriteLock())
      {
        using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
        {
          foreach (var pair in addedItemsMap)
          {
            var vsProject = pair.Key;
            foreach (var path in pair.Value)
            {
              var itemID = VSITEMID.VSITEMID_NIL;
              if (files)
              {
                int isFound;
                // IsDocumentInProject takes the priority as a one-element array; only the returned
                // item id decides what happens next.
                VSDOCUMENTPRIORITY[] priority = { VSDOCUMENTPRIORITY.DP_Intrinsic };
                uint fileID;
                vsProject.IsDocumentInProject(path, out isFound, priority, out fileID);
                itemID = (VSITEMID) fileID;
              }
              else
              {
                var vsHierarchy = vsProject as IVsHierarchy;
                if (vsHierarchy != null)
                {
                  var hierarchyItem = VsHierarchyEx.FindHierarchyItemByCanonicalName(vsHierarchy, path, false);
                  if (hierarchyItem != null)
                    itemID = hierarchyItem.ItemId;
                }
              }

              if (itemID == VSITEMID.VSITEMID_NIL)
              {
                Logger.LogMessage("Can't find an item id corresponding to the path {0}", path);
                if (vsProject is IVsHierarchy)
                  itemsThatRequireWaitingForVisualStudio.Add((IVsHierarchy)vsProject);
              }
              else
              {
                // A project that is not also a hierarchy gets no item, and that path is skipped.
                var item = vsProject is IVsHierarchy ? new VsHierarchyItem(vsProject as IVsHierarchy, itemID) : null;
                if (item != null)
                {
                  // The resolver maps other hierarchies to already bound model projects, as in the
                  // other descriptor builds.
                  var projectDescriptor = myDescriptionBuilder.CreateProjectDescriptorWithMissingItems(item,
                    vsHierarchy =>
                      {
                        var vsProjectInfo = TryGetProjectInfoByHierarchy(vsHierarchy);
                        return vsProjectInfo != null ? vsProjectInfo.Project : null;
                      });
                  if (projectDescriptor != null)
                    myUpdater.UpdateOrCreateProject(projectDescriptor, UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION);
                }
              }
            }
          }
        }
      }

      // These full rebuilds run outside the write lock and without the batch cookie; each one is
      // applied on its own.
      if (itemsThatRequireWaitingForVisualStudio.Any())
      {
        foreach (var hierarchy in itemsThatRequireWaitingForVisualStudio)
        {
          var descriptor = myDescriptionBuilder.BuildDescriptor(hierarchy,
            UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_REFERENCE_UPDATE,
            vsHierarchy =>
              {
                var vsProjectInfo = TryGetProjectInfoByHierarchy(vsHierarchy);
                return vsProjectInfo != null ? vsProjectInfo.Project : null;
              }).First;
          if (descriptor != null)
            myUpdater.UpdateOrCreateProject(descriptor, UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION);
        }
      }
    }

    /// <summary>
    /// Hooks document saves for the lifetime. The saved document's hierarchy item is mapped to a
    /// model element, and only when that element is a project are its settings saved and its build
    /// settings refreshed with notification; ordinary documents map to files and are ignored. The
    /// step runs under a read lock and is skipped once the solution is invalid.
    /// </summary>
    private void Init_SaveProjectOrSolution(Lifetime lifetime, ISolution solution)
    {
      myVsRunningDocumentTableEvents.BeforeSave.Advise(lifetime, e =>
      {
        // An invalid cookie has no running document entry to query.
        if (e.Value == VSCOOKIE.Invalid)
          return;

        VSRDTFLAGS flags;
        uint readLocks;
        uint editLocks;
        string mkDoc;
        VsHierarchyItem hitem;
        object docData;
        myVsRunningDocumentTable.GetDocumentInfo(e.Value, out flags, out readLocks, out editLocks, out mkDoc, out hitem, out docData);

        Action fGuardedAction = () =>
        {
          var project = TryGetProjectItemByHierarchyItem(hitem, false) as IProject;

          if (project == null)
            return;

          project.SaveSettings();
          RefreshBuildSettings(project, true);
        };
        Action guardedAction = () => IShellLocksEx.ExecuteWithReadLock(myLocks, () =>
        {
          if (!solution.IsValid())
            return;
          fGuardedAction.Invoke();
        });
        guardedAction.Invoke();
      });
    }

    /// <summary>
    /// Copies properties from a hierarchy item into a model file. Files whose extension has no
    /// known file type are skipped; otherwise properties are filled inside a notification cookie
    /// created with raiseNotification, which HandleRename passes as true.
    /// </summary>
    public void LoadFileInformation([NotNull] VsHierarchyItem hitem, [NotNull] IProjectFile newFile, bool raiseNotification)
    {
      if (hitem == null) throw new ArgumentNullException("hitem");
      if (newFile == null) throw new ArgumentNullException("newFile");
      using (myLocks.UsingReadLock())
      {
        if (myProjectFileExtensions.GetFileType(newFile.Location.ExtensionWithDot).IsNullOrUnknown())
          return;

        var properties = newFile.GetProperties();
        using (properties.CreateDisableNotificationCookie(raiseNotification))
        {
          myProjectModelPropertiesBuilder.FillProperties(hitem, properties);
        }
      }
    }

    /// <remarks>
    /// "Called by VS when it removes items from a project"
    /// https://msdn.microsoft.com/en-us/library/bb168210(v=vs.100).aspx
    /// </remarks>
    internal void HandleRemove(int cItems, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, bool isRemovingFiles)
    {
      // Nothing is done once the solution is invalid; otherwise all removals form one batch under
      // the write lock.
      if (!mySolution.IsValid()) return;
      using (myLocks.UsingWriteLock())
      {
        using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
        {
          IVsProject vsProject = null;
          int currentProjectIdx = -1;
          for (int i = 0; i < cItems; i++)
          {
            if (currentProjectIdx == -1 || rgFirstIndices[currentProjectIdx] == i)
            {
              currentProjectIdx++;
              vsProject = rgpProjects[currentProjectIdx];
            }

            Logger.LogMessage(LoggingLevel.VERBOSE, "Removing file {0}", new object[] { rgpszMkDocuments[i] });
            string sPath = rgpszMkDocuments[i];
            Logger.LogMessage(LoggingLevel.VERBOSE, "Attempting to remove a file {0}", new object[] { sPath });
            // Paths that fail to parse or are empty are skipped without logging.
            var path = FileSystemPath.TryParse(sPath);
            if (path.IsNullOrEmpty())
            {
              continue;
            }

            // Items whose VS project has no mapped model project are skipped.
            IProject project = GetRsProjectByVsProject(vsProject);
            if (project == null)
              continue;
            // The kind comes from isRemovingFiles: file removals only match IProjectFile items and
            // folder removals only IProjectFolder items, so a file and a folder at one location
            // are not confused.
            var expectedItemType = isRemovingFiles ? typeof(IProjectFile) : typeof(IProjectFolder);
            var projectItems = project.FindProjectItemsByLocation(path).Where(item => expectedItemType.IsInstanceOfType(item)).ToList();
            switch (projectItems.Count)
            {
              case 0:
                Logger.LogMessage("Nothing to remove");
                continue;
              case 1:
                break;
              default:
                Logger.LogMessage("Multiple candidates to remove. Removing random one.");
                break;
            }
            // With several candidates, the first one found is the one removed.
            var projectItem = projectItems.First();

            if (projectItem.IsValid())
              ((ProjectItemBase)projectItem).DoRemove();
            else
            {
              Logger.LogMessage("Ignoring deletion of invalid file {0}", sPath);
              return;
            }
          }
        }
      }
    }


    /// <summary>
    /// HandleRename. "VS calls this when it renames items belonging to a project"
    /// https://msdn.microsoft.com/en-us/library/bb166725(v=vs.100).aspx
    /// 
    /// Note that a call to this method is purely advisory; it cannot affect whether item rename (via Visual Studio)
    /// is allowed to proceed. 
    /// </summary>
    public void HandleRename(int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, bool[] alreadyOnDisks)
    {
      if (!mySolution.IsValid()) return;
      using (myLocks.UsingWriteLock())
      {
        using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
        {
          IVsProject vsProject = null;
          int currentProject = -1;
          // For each renamed item, the model item at the old path is renamed when the directory
          // stays the same and moved otherwise; file items then reload their properties from the
          // new hierarchy item.
          for (int i = 0; i < cFiles; i++)
          {
            if (currentProject == -1 || rgFirstIndices[currentProject] == i)
            {
              currentProject++;
              vsProject = rgpProjects[currentProject];
            }

            Logger.LogMessage(LoggingLevel.VERBOSE, "Renaming file '{0}' to '{1}'", rgszMkOldNames[i], rgszMkNewNames[i]);
            var oldLocation = FileSystemPath.TryParse(rgszMkOldNames[i]);
            var newLocation = FileSystemPath.TryParse(rgszMkNewNames[i]);
            var alreadyOnDisk = alreadyOnDisks[i];

            IProject project = GetRsProjectByVsProject(vsProject);
            // Skipped when the VS project is missing or unmapped; an empty new path is reported
            // through Logger.Fail and skipped.
            if (vsProject == null || project == null) continue;

            if (newLocation.IsEmpty)
            {
              Logger.Fail("Invalid path: '{0}'", rgszMkNewNames[i]);
              continue;
            }

            // The destination directory must already be a folder in the model; otherwise the item
            // is left as it is.
            var newParentFolder = ((IProjectFolder) project).FindProjectItemsByLocation(newLocation.Directory).OfType<IProjectFolder>().FirstOrDefault();
            
            if (newParentFolder == null)
            {
              continue;
            }

            // An empty old path means there is nothing to look up.
            var item = !oldLocation.IsEmpty ? ((IProjectFolder) project).FindProjectItemByLocation(oldLocation) : null;
            
            if (item != null)
            {
              int isFound;
              VSDOCUMENTPRIORITY[] fileIsInProject = { VSDOCUMENTPRIORITY.DP_Intrinsic };
              uint fileID;
              // Looks the new path up in the VS project; fileID becomes the item id of the new
              // hierarchy item and isFound tells whether the project contains a document there.
              vsProject.IsDocumentInProject(newLocation.FullPath, out isFound, fileIsInProject, out fileID);
              var hintem = vsProject is IVsHierarchy ? new VsHierarchyItem(vsProject as IVsHierarchy, (VSITEMID) fileID) : null;

              var itemProject = item.GetProject();
              // Same directory means a rename. Example: C:\p\A.cs to C:\p\B.cs renames the item to
              // B.cs; for the project file C:\p\App.csproj to C:\p\Core.csproj the project itself
              // is also renamed to Core.
              if (oldLocation.Directory == newLocation.Directory)
              {
                // rename
                if (itemProject.ProjectFile == item)
                  // renaming project file, rename the project as well
                  ((ProjectItemBase) itemProject).DoRename(newLocation.NameWithoutExtension);
                ((ProjectItemBase) item).DoRename(newLocation.Name);
              }
              else
              {
                // When the target already existed on disk, any model item at the new path is
                // removed first so the moved item does not collide with it.
                if (alreadyOnDisk)
                {
                  var existingProjectItem = ((IProjectFolder) project).FindProjectItemByLocation(newLocation);
                  if (existingProjectItem != null)
                    ((ProjectItemBase) existingProjectItem).DoRemove();
                }
                // isFound of 1 means the project holds a document at the new path: a moved project
                // file moves the whole project, any other item moves into the new parent folder.
                if (isFound == 1)
                {
                  if (itemProject.ProjectFile == item)
                  {
                    //moving the project out of it's directory....
                    ((ProjectImpl) itemProject).MoveToNewLocation(newLocation);
                  }
                  else
                  {
                    ((ProjectItemBase) item).DoMove(newParentFolder);
                  }
                }
                else
                {
                  // Not found as a document: only folders are expected here, anything else is
                  // logged and skipped.
                  var projectFolder = item as IProjectFolder;
                  if (projectFolder == null)
                  {
                    Logger.LogError("Unexpected renamed project item {0}, oldPath={1} newPath={2}", item.Kind, oldLocation, newLocation);
                    continue;
                  }
                  // A folder is moved only when the new path is not inside its own old location;
                  // for example C:\p\F moved to C:\p\F\G is logged and left in place.
                  if (!item.Location.IsPrefixOf(newLocation))
                    ((ProjectItemBase) item).DoMove(newParentFolder);
                  else
                  {
                    Logger.LogError("Unexpected renamed project item {0}, oldPath={1} newPath={2}", item.Kind, oldLocation, newLocation);
                  }
                }
              }
              // Only files reload their properties, and only when a hierarchy item was built.
              var projectFile = item as IProjectFile;
              if (projectFile != null && hintem != null)
                LoadFileInformation(hintem, projectFile, true);
            }
          }
        }
      }
    }

    /// <summary>
    /// Binds the external files project through OnAddHierarchy without updating references; a
    /// missing manager or a project that is not a hierarchy does nothing, and any exception is
    /// logged rather than propagated.
    /// </summary>
    private void ResetMiscFiles()
    {
      try
      {
        var externalFilesManager = myVsExternalFilesManager;
        if (externalFilesManager != null)
        {
          IVsProject externalFilesProject;
          externalFilesManager.GetExternalFilesProject(out externalFilesProject);
          var miscFilesProjectAsHierarchy = externalFilesProject as IVsHierarchy;
          if (miscFilesProjectAsHierarchy != null)
          {
            OnAddHierarchy(miscFilesProjectAsHierarchy, false);
          }
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
    }

    /// <summary>
    /// Binds a hierarchy item to an SDK module. An existing binding to the same module returns at
    /// once; a binding to a different module is logged as an error, after which AddHitem is called
    /// with the new module under the write lock.
    /// </summary>
    protected internal virtual void BindSdkProjectToHitemAndFillContent(VsHierarchyItem hItem, ISdkModule sdkModule)
    {
      var boundSdkProject = myVsHierarchyToProjectInfoMap.TryGetSdkProjectInfoByHitem(hItem);
      if (boundSdkProject != null)
      {
        if (boundSdkProject.Equals(sdkModule)) return;
        Logger.LogError("Hitem bound to sdk module {0} while expected {1}", boundSdkProject.Name, sdkModule.Name);
      }

      using (myLocks.UsingWriteLock())
      {
        myVsHierarchyToProjectInfoMap.AddHitem(hItem, sdkModule);
      }
    }

    /// <summary>
    /// Binds a hierarchy to a model project and returns its VSProjectInfo. Binding the same project
    /// again returns the existing info; a different project already bound is logged and torn down
    /// by RemoveMapping, which also removes that project from the model. A new info is added under
    /// the write lock, optionally gets its references, and finally starts listening for import
    /// changes.
    /// </summary>
    public VSProjectInfo BindToVsHierarchyAndFillProjectContent(IVsHierarchy hierarchy, IProject project, bool needPopulateReferences)
    {
      var boundProject = myVsHierarchyToProjectInfoMap.TryGetProjectInfoByHierarchy(hierarchy);

      if (boundProject != null)
      {
        if (ReferenceEquals(boundProject.Project, project))
        {
          return boundProject;
        }
        Logger.LogError("Hierarchy bound to project {0} while expected {1}", boundProject.Project.Name, project.Name);
        RemoveMapping(hierarchy, boundProject);
      }

      var projectInfo = new VSProjectInfo(this, project, hierarchy, myBizTalkReferencesHelper, myLocks, myVsProjectReferenceManagerFactory, myPlatformManager, myVsEnvironmentInformation, myUpdater, myProjectReferenceFactory, myFrameworkDetectionHelper, myUnloadedProjectSupportManager, mySdkReferenceFactory, myProjectFileDataCache, myReferencesProvider);

      using (myLocks.UsingWriteLock())
      {
        myVsHierarchyToProjectInfoMap.AddHierarchy(hierarchy, projectInfo);
      }
      if (needPopulateReferences)
      {
        var reference = TryResolveAssemblyReferencesUsingMsBuild(projectInfo);
        projectInfo.UpdateProjectReferences(reference);
      }

      projectInfo.BindImportsChangedEvents();

      return projectInfo;
    }

    /// <summary>
    /// Misc files and solution hierarchies are bound to the solution's existing MiscFilesProject
    /// and SolutionProject without populating references, and the descriptor and flags do not apply
    /// to them. Any other hierarchy creates or updates its project from the descriptor, binds it
    /// and refreshes its mscorlib reference.
    /// </summary>
    private VSProjectInfo CreateProject(IVsHierarchy hierarchy, [NotNull] IProjectDescriptor descriptor, UpdateFlags updateFlags, bool needPopulateReferences)
    {
      if (hierarchy.IsMiscFilesHierarchy(myLocalizer))
      {
        IProject miscProject = mySolution.MiscFilesProject;
        return BindToVsHierarchyAndFillProjectContent(hierarchy, miscProject, false);
      }
      else if (hierarchy.IsSolutionHierarchy())
      {
        IProject solutionProject = mySolution.SolutionProject;
        return BindToVsHierarchyAndFillProjectContent(hierarchy, solutionProject, false);
      }
      else
      {
        var project = myUpdater.UpdateOrCreateProject(descriptor, updateFlags);
        var projectInfo = BindToVsHierarchyAndFillProjectContent(hierarchy, project, needPopulateReferences);
        BuildSettingsManager.RefreshMscorlibReference(project);
        return projectInfo;
      }
    }

    /// <summary>
    /// Returns project name, location and project file path. Solution items give all-empty values;
    /// a virtual folder gives its root item name with empty paths; a web site gives its root path
    /// as location, so C:\s\Site gives ("Site", C:\s\Site, empty). Otherwise C:\s\App\App.csproj
    /// gives ("App", C:\s\App, C:\s\App\App.csproj); failing that the root item name is tried as a
    /// path, and last a name made unique with a new GUID, so repeated calls give different names.
    /// </summary>
    public static JetTuple<string, FileSystemPath, FileSystemPath> GetProjectFilePathOrProjectLocation(IVsHierarchy hierarchy, Guid projectTypeGuid)
    {
      if (projectTypeGuid == VsConstants.CLSID_SolutionItemsProject) // Solution Items
      {
        return JetTuple.Of(string.Empty, FileSystemPath.Empty, FileSystemPath.Empty);
      }
      else if (projectTypeGuid == ItemTypesGuid.VirtualFolder) // Virtual Folder
      {
        var name = VsHierarchyItemEx.GetName(VsHierarchyEx.GetRootItem(hierarchy));
        return JetTuple.Of(name, FileSystemPath.Empty, FileSystemPath.Empty);
      }
      else if (projectTypeGuid == ProjectTypesGuid.Vs2005WebSite) // VS 2005 Web Site project
      {
        var path = FileSystemPath.TryParse(VsHierarchyItemEx.GetPath(VsHierarchyEx.GetRootItem(hierarchy)));
        return JetTuple.Of(path.Name, path, FileSystemPath.Empty);
      }
      else
      {
        var projectFilePath = VsHierarchyEx.GetProjectFilePath(hierarchy);
        if (!projectFilePath.IsNullOrEmpty())
          return JetTuple.Of(projectFilePath.NameWithoutExtension, projectFilePath.Directory, projectFilePath);

        projectFilePath = FileSystemPath.TryParse(VsHierarchyItemEx.GetName(VsHierarchyEx.GetRootItem(hierarchy)));
        if (!projectFilePath.IsEmpty)
          return JetTuple.Of(projectFilePath.NameWithoutExtension, projectFilePath.Directory, projectFilePath);

        return JetTuple.Of("UnknownPath_" + Guid.NewGuid(), FileSystemPath.Empty, FileSystemPath.Empty);
      }
    }

    /// <summary>
    /// The GUID string from the hierarchy wins; only when it is null is it read from the project
    /// file.
    /// </summary>
    public static ICollection<Guid> GetProjectTypeGuids(IVsHierarchy hierarchy, FileSystemPath projectFilePath)
    {
      return MSBuildProjectUtil.GetProjectTypeGuids(VsHierarchyEx.GetProjectTypeGuidsString(hierarchy) ?? MSBuildProjectUtil.GetProjectTypeGuidsString(projectFilePath));
    }

    /// <summary>
    /// Returns the target framework as a Version, or null for a null project, a missing or null
    /// TargetFramework property, or any exception, which is logged silently.
    /// </summary>
    [CanBeNull]
    public static Version GetTargetFrameworkVersion([CanBeNull] Project extProject)
    {
      if (extProject != null)
      {
        try
        {
          var extProp = extProject.Properties.TryGetProperty("TargetFramework");
          uint? tgtFrameworkMoniker = extProp != null ? extProp.GetValueSafe<uint?>() : null;
          if (tgtFrameworkMoniker != null)
          {
            // The TargetFramework property packs the version into one value: major in the high 16
            // bits, build in bits 8 to 15 and minor in the low byte. For example, 0x00040005 gives
            // build = 0 and Version(4, 5), while 0x00040105 gives build = 1 and Version(4, 5, 1).
            var build = ((int)tgtFrameworkMoniker & 0xFF00) >> 8;
            return build == 0 ? new Version((int) (tgtFrameworkMoniker >> 16), (int) tgtFrameworkMoniker & 0xFF) :
              new Version((int) (tgtFrameworkMoniker >> 16), (int)tgtFrameworkMoniker & 0xFF, build);
          }
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }
      return null;
    }


    /// <summary>
    /// Handles a newly added hierarchy that is not yet mapped. The descriptor is built under the
    /// read lock alone; the project is then created and bound under the write lock in a batch.
    /// Afterwards references of all mapped projects are optionally updated, the module reference
    /// cache is reset, an opened project gets a queued build settings refresh, and a WinJS project
    /// without content gets a queued fix.
    /// </summary>
    protected internal void OnAddHierarchy(IVsHierarchy hierarchy, bool updateProjectReferences)
    {
      using (myLocks.UsingReadLock())
      {
        Logger.LogMessage(LoggingLevel.VERBOSE, "OnAddHierarchy");
        if (TryGetProjectInfoByHierarchy(hierarchy) == null)
        {
          IProject rsProject = null;

          var updateFlags = UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_REFERENCE_UPDATE | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION;
          var descriptor = myDescriptionBuilder.BuildDescriptor(hierarchy, updateFlags, vsHierarchy =>
            {
              var vsProjectInfo = TryGetProjectInfoByHierarchy(vsHierarchy);
              return vsProjectInfo != null ? vsProjectInfo.Project : null;
            }).First;
          // No descriptor means the hierarchy cannot be represented, and nothing is created.
          if (descriptor == null) return;

          using (myLocks.UsingWriteLock())
          {
            using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
            {
              var projectInfo = CreateProject(hierarchy, descriptor, UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_REFERENCE_UPDATE | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION, false);
              if (projectInfo != null)
              {
                rsProject = projectInfo.Project;
                if (updateProjectReferences)
                  UpdateAllProjectReferences();
                myModuleReferenceResolveManager.ResetCache();
              }

              if (rsProject != null && rsProject.IsOpened)
              {
                myLocks.Queue("RefreshProjectProperties on project added", () => RefreshBuildSettings(rsProject, true));
              }

              if (rsProject != null && IsWinJsProjectWithoutContent(rsProject))
              {
                myLocks.QueueReadLock(myLifetime, GetType() + "::Fix WinJS project", () => FixWinJsProjectContent(rsProject));
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Rebuilds a WinJS project's content from its hierarchy; invalid or unmapped projects are
    /// skipped. When the updater returns a different object, the binding is torn down and the
    /// project is rebuilt with the full first-load flags and bound again, as in
    /// RefreshBuildSettings.
    /// </summary>
    protected void FixWinJsProjectContent([NotNull] IProject project)
    {
      if (!project.IsValid())
        return;
      var projectInfo = GetProjectInfoByProject(project);
      if (projectInfo == null)
        return;
      // Fix project content representation in project model
      var updateFlags = UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION;
      var hierarchy = projectInfo.VsHierarchy;
      var descriptor = myDescriptionBuilder.BuildDescriptor(hierarchy, updateFlags, 
        vsHierarchy =>
          {
            var vsProjectInfo = TryGetProjectInfoByHierarchy(vsHierarchy);
            return vsProjectInfo != null ? vsProjectInfo.Project : null;
          }).First;
      if (descriptor == null)
      {
        Logger.LogMessage("Project wen off while FixWinJsProjectContent");
        return;
      }

      var newProject = myUpdater.UpdateOrCreateProject(descriptor, updateFlags);
      if (!ReferenceEquals(newProject, project))
      {
        // project type was changed and project was re-created, unprocess it and reprocess with known hierarchy
        RemoveMapping(hierarchy, projectInfo);

        updateFlags = UpdateFlags.REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED | UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.UPDATE_ANYWAY | UpdateFlags.FORCE_REFERENCE_UPDATE | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION;
        descriptor = myDescriptionBuilder.BuildDescriptor(hierarchy, updateFlags, 
          vsHierarchy =>
            {
              var vsProjectInfo = TryGetProjectInfoByHierarchy(vsHierarchy);
              return vsProjectInfo != null ? vsProjectInfo.Project : null;
            }).First;

        if (descriptor != null)
        {
          var newModelProject = myUpdater.UpdateOrCreateProject(descriptor, updateFlags);
          BindToVsHierarchyAndFillProjectContent(hierarchy, newProject, true);
        }
      }
    }

    /// <summary>
    /// True for a WinJS-kind project with no sub-items or with only its project file; a project
    /// holding just its App.jsproj counts as empty, while one more file makes it false.
    /// </summary>
    protected static bool IsWinJsProjectWithoutContent([NotNull] IProject project)
    {
      if (!project.IsWinJSProjectKind())
        return false;
      var subItems = project.GetSubItems();
      return subItems.Count == 0 || (subItems.Count == 1 && ReferenceEquals(subItems[0], project.ProjectFile));
    }

    /// <summary>
    /// For the misc files hierarchy the misc project itself stays and only its items are removed,
    /// working on a copied list because each removal changes the sub-item list. For any other
    /// mapped hierarchy, a visitor collects the projects it reaches from the mapped project and
    /// then removes them under the write lock.
    /// </summary>
    public void OnRemoveHierarchy(IVsHierarchy hierarchy)
    {
      using (myLocks.UsingReadLock())
      {
        if (hierarchy.IsMiscFilesHierarchy(myLocalizer))
        {
          if (!mySolution.IsValid()) return;
          var miscProject = mySolution.MiscFilesProject;
          if (miscProject == null || !miscProject.IsValid()) return;

          var items = new List<IProjectItem>(miscProject.GetSubItems());
          items.ForEach(item => ((ProjectItemBase)item).DoRemove());
        }
        else
        {
          var projectInfo = TryGetProjectInfoByHierarchy(hierarchy);
          if (projectInfo != null)
          {
            // removing projects and resetting mapping
            var visitor = new MyRemoveHierarchyVisitor(this);

            projectInfo.Project.Accept(visitor);
            using (myLocks.UsingWriteLock())
              visitor.RemoveAll();
          }
          else
          {
            Logger.LogMessage(LoggingLevel.VERBOSE, "OnRemoveHierarchy: can't find the corresponding project");
          }
        }
      }
    }


    /// <summary>
    /// Tears down one binding: disposes the info, removes the project from the model if it is still
    /// valid, then drops the map entry under the write lock.
    /// </summary>
    private void RemoveMapping(IVsHierarchy hierarchy, VSProjectInfo projectInfo)
    {
      projectInfo.Dispose();
      var rsProject = projectInfo.Project;
      if (rsProject.IsValid()) ((ProjectItemBase)rsProject).DoRemove();

      using (myLocks.UsingWriteLock())
      {
        myVsHierarchyToProjectInfoMap.RemoveHierarchy(hierarchy, projectInfo);
      }
    }

    /// <summary>
    /// Collects projects during the visit and removes them only in RemoveAll, so the model is not
    /// changed while it is being walked.
    /// </summary>
    private sealed class MyRemoveHierarchyVisitor : RecursiveProjectVisitor
    {
      private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
      [NotNull] private readonly List<VSProjectInfo> myInfosToRemove = new List<VSProjectInfo>();
      private readonly List<IProject> myUnmappedProjectsToRemove = new List<IProject>();

      public MyRemoveHierarchyVisitor(ProjectModelSynchronizer projectModelSynchronizer)
      {
        myProjectModelSynchronizer = projectModelSynchronizer;
      }

      public override void VisitProject(IProject project)
      {
        base.VisitProject(project);
        var projectInfo = myProjectModelSynchronizer.GetProjectInfoByProject(project);
        if (projectInfo != null)
        {
          myInfosToRemove.Add(projectInfo);
        }
        else
        {
          myUnmappedProjectsToRemove.Add(project);
        }
      }

      /// <summary>
      /// Unmapped projects are removed directly; mapped ones go through RemoveMapping so their info
      /// is disposed and their map entry dropped as well.
      /// </summary>
      public void RemoveAll()
      {
        foreach (var project in myUnmappedProjectsToRemove) ((ProjectItemBase) project).DoRemove();
        foreach (var projectInfo in myInfosToRemove) myProjectModelSynchronizer.RemoveMapping(projectInfo.VsHierarchy, projectInfo);
      }
    }

    /// <summary>
    /// The IDE has renamed the project: its model project takes the new name (and location) from a
    /// descriptor built anew from the hierarchy.
    /// </summary>
    public void HandleRenameProject(IVsHierarchy hierarchy)
    {
      // Nothing happens when the solution is invalid, the hierarchy is unmapped or no descriptor
      // can be built.
      if (!mySolution.IsValid()) return;

      var vsProjectInfo = TryGetProjectInfoByHierarchy(hierarchy);
      if (vsProjectInfo == null) return;

      // Only error handling and notification are requested; no build settings refresh or reference
      // update is forced for a rename.
      var updateFlags = UpdateFlags.HANDLE_MODEL_ERRORS | UpdateFlags.FORCE_CHANGE_MANAGER_NOTIFICATION;
      var descriptor = myDescriptionBuilder.BuildDescriptor(hierarchy, updateFlags,
        vsHierarchy =>
          {
            var info = TryGetProjectInfoByHierarchy(vsHierarchy);
            return info != null ? info.Project : null;
          }).First;
      if (descriptor == null) return;

      myUpdater.UpdateOrCreateProject(descriptor, updateFlags);
    }

    /// <summary>
    /// Moves a model project under the model project mapped to the hierarchy's parent hierarchy. If
    /// the parent hierarchy is absent or unmapped, newParent stays null; when the parent is
    /// unchanged nothing is moved.
    /// </summary>
    public void HandleChangeProjectParent(IVsHierarchy hierarchy)
    {
      if (!mySolution.IsValid()) return;

      var vsProjectInfo = TryGetProjectInfoByHierarchy(hierarchy);
      if (vsProjectInfo == null) return;

      var project = vsProjectInfo.Project;
      var oldParent = project.ParentFolder;

      IProjectFolder newParent = null;

      object parentAsObject;
      hierarchy.GetProperty((uint) (UIntPtr) VSITEMID.VSITEMID_ROOT, (int) __VSHPROPID.VSHPROPID_ParentHierarchy, out parentAsObject);
      var parentAsHierarchy = parentAsObject as IVsHierarchy;
      if (parentAsHierarchy != null)
      {
        var vsProject = TryGetProjectInfoByHierarchy(parentAsHierarchy);
        if (vsProject != null)
          newParent = vsProject.Project;
      }

      if (ReferenceEquals(newParent, oldParent)) return;

      ((ProjectItemBase)project).DoMove(newParent);
    }


    /// <summary>
    /// Asks each mapped project to update its references after a build; no lock is taken here.
    /// </summary>
    public void UpdateProjectsReferencesAfterBuild()
    {
      foreach (VSProjectInfo vsProjectInfo in myVsHierarchyToProjectInfoMap.GetAllProjectInfos())
      {
        vsProjectInfo.UpdateReferencesAfterBuild();
      }
    }

    /// <summary>
    /// A null hierarchy refreshes build settings for every project in the solution, where unmapped
    /// ones return early inside RefreshBuildSettings; otherwise only the project mapped to the
    /// hierarchy's root item is refreshed, if there is one.
    /// </summary>
    public void OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
    {
      if (pIVsHierarchy == null)
      {
        using (myLocks.UsingReadLock())
        {
          foreach (var project in mySolution.GetAllProjects())
          {
            RefreshBuildSettings(project, true);
          }
        }
      }
      else
      {
        using (myLocks.UsingReadLock())
        {
          var vsProject = TryGetProjectItemByHierarchyItem(pIVsHierarchy.GetRootItem(), false) as IProject;
          if (vsProject != null)
            RefreshBuildSettings(vsProject, true);
        }
      }
    }
  }
}
