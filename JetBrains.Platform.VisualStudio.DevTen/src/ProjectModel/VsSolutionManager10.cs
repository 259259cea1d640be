/*
 * Extends the solution manager to work with Visual Studio background solution loading.
 * OnBeforeOpenSolution resets the load state. OnBeforeBackgroundSolutionLoadBegins opens an empty
 * solution, and EnqueueLoadFromCache schedules a task that fills it from a saved cache and then
 * parks a wait handle. OnAfterBackgroundSolutionLoadComplete resumes that handle, or opens the
 * solution fully when no handle exists. SolutionReady saves the cache for the next load. When
 * background loading is off, the cache, open-solution and event hooks return early or defer to the
 * base class.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Persistence;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Shell.Interop;
using VSHPROPID = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSHPROPID;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace JetBrains.VsIntegration.DevTen.ProjectModel
{
  [ShellComponent]
  public class VsSolutionManager10 : VSSolutionManager, IVsSolutionLoadEvents
  {
    private readonly IVsSolution4 myVSSolution4;
    /// <summary>
    /// Shared between the cache-load task, which sets it, and the load-complete callback, which
    /// resumes and clears it. OnBeforeOpenSolution also clears it.
    /// </summary>
    private SolutionLoadWaitHandle myOnAfterBackgroundSolutionLoadCompleteWaiter;
    /// <summary>
    /// Read once from IVsSolution4 in the constructor and treated as fixed afterwards.
    /// </summary>
    private readonly bool myVsBackgroundLoadEnabled;
    private readonly VsLocalizer myLocalizer;

    public VsSolutionManager10(Lifetime lifetime, IPartsCatalogueSet catalogueSet,
      IComponentContainer componentContainer, IShellLocks locks, IVsSolutionBuildManager2 vsSolutionBuildManager2,
      IVsTrackProjectDocuments2 vsTrackProjectDocuments2, VsSelection vsSelection, IVsSolution vsSolution,
      IVsSolution4 vsSolution4, IThreading threading, PlatformManager platformManager, ChangeManager changeManager,
      ProductConfigurations productConfigurations, IEnumerable<IQuerySolutionCloseHandler> solutionCloseHandlers,
      ProjectPropertiesFactory projectPropertiesFactory, ProjectFlavoursFactory projectFlavoursFactory,
      ISolutionLoadTasksScheduler scheduler, VsLocalizer localizer)
      :
        base(lifetime, catalogueSet, componentContainer, locks, vsSolutionBuildManager2, vsTrackProjectDocuments2, vsSelection,
          vsSolution, threading, platformManager, changeManager, productConfigurations, solutionCloseHandlers, projectPropertiesFactory,
          projectFlavoursFactory, scheduler)
    {
      myVSSolution4 = vsSolution4;
      myLocalizer = localizer;
      HResultHelpers.Assert(myVSSolution4.IsBackgroundSolutionLoadEnabled(out myVsBackgroundLoadEnabled),
        "can not check IsBackgroundSolutionLoadEnabled property");
    }

    /// <summary>
    /// Schedules a cache load only when background loading is on and the solution has a file path.
    /// The cache file is keyed by that path.
    /// </summary>
    protected override void EnqueueLoadFromCache(SolutionElement solutionElement)
    {
      if (!myVsBackgroundLoadEnabled)
        return;

      var cacheFile = solutionElement.SolutionFilePath;
      if (FileSystemPathEx.IsNullOrEmpty(cacheFile))
        return;

      myScheduler.EnqueueTask(new SolutionLoadTask("Load Solution From Cache", SolutionLoadTaskKinds.None, () =>
      {
        var solutionInstance = solutionElement.SolutionInstance;
        var solutionCachesConfiguration = solutionInstance.SolutionComponentContainer.GetComponent<ISolutionCachesConfiguration>();
        var persistence = new SolutionPersistenceOperations(solutionCachesConfiguration, cacheFile, cacheFile.NameWithoutExtension);

        // The write lock covers both the model load and the state change, so readers never see a
        // half-loaded solution.
        using (Locks.UsingWriteLock())
        {
          var success = persistence.Load(solutionElement);
          // A failed cache load waits with an OpenModels task for VS to finish. A successful load
          // is already Loaded and only waits to run a final Synchronization task. In both cases
          // the handle stays suspended until OnAfterBackgroundSolutionLoadComplete resumes it.
          if (!success)
          {
            SolutionLoadState = SolutionLoadStates.WaitingBackgroundLoad;
            myOnAfterBackgroundSolutionLoadCompleteWaiter =
              new SolutionLoadWaitHandle(SolutionLoadTaskKinds.OpenModels, "Wait for final solution load");
            myScheduler.EnqueueWaitTask(myOnAfterBackgroundSolutionLoadCompleteWaiter);
          }
          else
          {
            SolutionLoadState = SolutionLoadStates.Loaded;
            myOnAfterBackgroundSolutionLoadCompleteWaiter =
              new SolutionLoadWaitHandle(SolutionLoadTaskKinds.Synchronization, "Queue final synchronization");
            myScheduler.EnqueueWaitTask(myOnAfterBackgroundSolutionLoadCompleteWaiter);
          }
        }
      }));
    }

    /// <summary>
    /// Handles a solution that was already open in Visual Studio before this component started. It
    /// does nothing if a solution model exists or no solution file path is available.
    /// </summary>
    public override void OnAfterStartup()
    {
      if (CurrentSolution != null)
        return;

      FileSystemPath solutionFilePath;
      if (!TryGetSolutionFilePath(false, out solutionFilePath))
        return;

      var fullyLoaded = true;
      if (myVsBackgroundLoadEnabled)
      {
        // VS may report "not fully loaded" even when every project is in fact loaded. In that case
        // the projects are enumerated, and the solution counts as fully loaded unless some project
        // proves otherwise.
        fullyLoaded = IsSolutionFullyLoaded();
        if (!fullyLoaded)
        {
          fullyLoaded = true;

          // if we haven't call GetProject for some project, that project still can be inside virtual solution
          // to check this case we need to enum all projects

          const uint grfEnumFlags = (uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION
                               | (uint)__VSENUMPROJFLAGS.EPF_ALLPROJECTS;

          // Enumerates every project loaded in the solution. The enumeration can reach projects
          // that were never retrieved through GetProject.
          IEnumHierarchies enumHierachies;
          var guid = Guid.Empty;
          HResultHelpers.Assert(myVsSolution.GetProjectEnum(grfEnumFlags, ref guid, out enumHierachies),
            "Failed to enum the loaded-in-solution items.");

          var hierachies = enumHierachies.Enumerate();
          foreach (var hierachy in hierachies)
          {
            // skip hierachies when project type can't be recognized (miscellanious items, etc)
            if (hierachy.IsMiscFilesHierarchy(myLocalizer) || hierachy.IsSolutionHierarchy())
              continue;

            // A root item without a first visible child is taken as a project whose hierarchy VS
            // has not populated yet, so the solution is opened as not fully loaded.
            var project = hierachy.GetRootItem();
            // this project hasn't been loaded, because VS has not retrived it. So hierachies can't be open
            
            var name = project.GetProperty<object>(VSHPROPID.VSHPROPID_FirstVisibleChild);
            if (name == null)
              fullyLoaded = false;
          }
        }
      }

      using (Locks.UsingReadLock())
        OpenVSSolution(false, fullyLoaded);
    }

    private bool IsSolutionFullyLoaded()
    {
      // Any value that is not a bool, including null, counts as fully loaded. A boxed false is the
      // only value that yields false.
      bool isSolFullyLoadedVal;
      object isSolFullyLoadedObj;
      HResultHelpers.Assert(myVsSolution.GetProperty((int)__VSPROPID4.VSPROPID_IsSolutionFullyLoaded,
        out isSolFullyLoadedObj), "Can not retrive __VSPROPID4.VSPROPID_IsSolutionFullyLoaded property");
      isSolFullyLoadedVal = (!(isSolFullyLoadedObj is bool)) || ((bool)isSolFullyLoadedObj);
      return isSolFullyLoadedVal;
    }

    /// <summary>
    /// With background loading, the solution model is opened by the load events instead of here.
    /// This only marks the state Loaded when no solution model exists yet.
    /// </summary>
    public override int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
    {
      if (myVsBackgroundLoadEnabled)
      {
        if (CurrentSolution == null)
          SolutionLoadState = SolutionLoadStates.Loaded;
        return VSConstants.S_OK;
      }
      return base.OnAfterOpenSolution(pUnkReserved, fNewSolution);
    }

    public override int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
    {
      // Project-open events are forwarded only while the solution is new or loading in the
      // background. In the cache-backed states they are ignored because the model comes from the
      // cache or from the final load.
      if (SolutionLoadState == SolutionLoadStates.New || SolutionLoadState == SolutionLoadStates.LoadingInBackground)
        return base.OnAfterOpenProject(pHierarchy, fAdded);
      return VSConstants.S_OK;
    }

    // IVsSolutionLoadEvents members

    public int OnBeforeOpenSolution(string pszSolutionFilename)
    {
      // Each new solution starts in state New. Clearing the handle keeps a stale cache-load handle
      // from being resumed.
      SolutionLoadState = SolutionLoadStates.New;
      myOnAfterBackgroundSolutionLoadCompleteWaiter = null;
      return VSConstants.S_OK;
    }

    public int OnBeforeBackgroundSolutionLoadBegins()
    {
      if (!myVsBackgroundLoadEnabled)
        return VSConstants.S_OK;

      // We do not need to do "OpenSolution" within the read lock, because we just need to
      // create the empty solution on the main thread. Creating the empty solution does not
      // require a read lock.
      // Same thing applies to "OpenFiles" - it doesn't require a read lock, since no solution components are accessed
      // and we're on main thread.
      // Writing to CurrentSolution property does not require Full Componentless lock, but reading it does.
      // Thats's why we must open VS solution (which implicitly assigns CurrentSolution) under read lock.
      UnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnBeforeBackgroundSolutionLoadBegins", () =>
      {
        Locks.ExecuteWithReadLock(() => OpenVSSolution(true, false));
      });
      return VSConstants.S_OK;
    }

    public int OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle)
    {
      // VS is always told to load the next batch immediately, never deferred to idle time.
      pfShouldDelayLoadToNextIdle = false;
      return VSConstants.S_OK;
    }

    public int OnBeforeLoadProjectBatch(bool fIsBackgroundIdleBatch)
    {
      return VSConstants.S_OK;
    }

    public int OnAfterLoadProjectBatch(bool fIsBackgroundIdleBatch)
    {
      return VSConstants.S_OK;
    }

    public int OnAfterBackgroundSolutionLoadComplete()
    {
      // Queued through UnguardedCallbacks and bound to the manager's lifetime, so the work runs
      // outside the VS callback itself.
      UnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterBackgroundSolutionLoadComplete", () =>
      {
        // solution loads from cache - continue
        if (myOnAfterBackgroundSolutionLoadCompleteWaiter != null)
        {
          // Passing true resumes the waiting task. The handle is then cleared so it is resumed
          // only once.
          myScheduler.ResumeWaitTask(myOnAfterBackgroundSolutionLoadCompleteWaiter, true);
          myOnAfterBackgroundSolutionLoadCompleteWaiter = null;
        }
        else
          Locks.ExecuteWithReadLock(() => OpenVSSolution(true, true));
      });
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Saves the loaded model to the cache file that EnqueueLoadFromCache reads on the next open.
    /// This happens only for solutions with an absolute path and only with background loading on.
    /// </summary>
    protected override void SolutionReady(SolutionInstance solutionInstance)
    {
      if (solutionInstance.Solution.SolutionFilePath.IsAbsolute && myVsBackgroundLoadEnabled)
      {
        var solutionCachesConfiguration =
          solutionInstance.SolutionComponentContainer.GetComponent<ISolutionCachesConfiguration>();
        var persistence = new SolutionPersistenceOperations(solutionCachesConfiguration,
          solutionInstance.Solution.SolutionFilePath, solutionInstance.Solution.Name);
        persistence.Save(solutionInstance);
      }
    }
  }
}
