/*
 * Bridges Visual Studio's solution, project-document and build events into the product's solution
 * model. The constructor subscribes this object to IVsSolution, IVsTrackProjectDocuments2 and
 * IVsSolutionBuildManager2 events and to the VS selection, and the lifetime unsubscribes them
 * again. Most event handlers return S_OK at once and hand their work to an
 * UnguardedCallbackMerger. That work later runs under a read lock, checks that a current solution
 * exists and is valid, and forwards the event to the solution's ProjectModelSynchronizer. Project
 * unload and reload are tracked across three callbacks through two dictionaries, and opening goes
 * through OpenVSSolution, which reads the solution path back from VS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.Concurrency;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Interop.Events;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VSHelp;
using Thread = System.Threading.Thread;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// Registered as a shell component, so it lives for the whole shell lifetime rather than per
  /// solution; the solution instance it manages is created and closed inside it.
  /// </summary>
  [ShellComponent]
  public class VSSolutionManager : SolutionManagerBase,
    IComponentStartupShutdown, IVsSolutionEvents3, IVsSolutionEvents2, IVsSolutionEvents, IVsSolutionEvents4, IVsTrackProjectDocumentsEvents2, IVsUpdateSolutionEvents
  {
    #region Constants

    /// <summary>
    /// File name used by TryGetSolutionFilePath when VS reports no solution file but the caller
    /// asked for an after-open path. The model then still gets a solution to attach opened projects
    /// to.
    /// </summary>
    protected const string DUMMY_SOLUTION_FILE = "TempSolution";

    #endregion
    #region Instance fields
    protected readonly IVsSolution myVsSolution;
    protected readonly IThreading myThreading;
    /// <summary>
    /// Cookies returned by the three Advise calls in the constructor; the lifetime action passes
    /// them back to the matching Unadvise calls.
    /// </summary>
    private readonly uint mySolutionEventsCookie;
    private readonly uint myTrackProjectDocumentsEventsCookie;
    private readonly uint myUpdateSolutionEventsCookie;
    private readonly IVsTrackProjectDocuments2 myTrackProjectDocuments;
    /// <summary>
    /// Defers VS callbacks until they can run outside the reentrancy guard; every queued handler in
    /// this class goes through it.
    /// </summary>
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;
    private readonly IVsSolutionBuildManager2 myVsSolutionBuildManager2;
    /// <summary>
    /// Maps a real hierarchy to its stub, from OnBeforeUnloadProject until OnBeforeCloseProject
    /// consumes the entry.
    /// </summary>
    private readonly Dictionary<IVsHierarchy, IVsHierarchy> myProjectsBeingUnloaded = new Dictionary<IVsHierarchy, IVsHierarchy>();
    private readonly ProjectPropertiesFactory myProjectPropertiesFactory;
    private readonly ProjectFlavoursFactory myProjectFlavoursFactory;
    /// <summary>
    /// Maps a stub hierarchy to the guid of the unloaded project. Filled in OnBeforeCloseProject
    /// and cleared on reload in OnAfterLoadProject or on removal in OnBeforeCloseProject.
    /// </summary>
    private readonly Dictionary<IVsHierarchy, Guid> myUnloadedProjects = new Dictionary<IVsHierarchy, Guid>();
    /// <summary>
    /// Projects whose add-file and add-directory events are dropped by CreateAddedItemsMap. Entries
    /// come and go through the lifetime brackets set up in IgnoreEventsFromVsProject.
    /// </summary>
    private readonly CountingSet<IVsProject> myVsProjectsToIgnoreEventsFrom = new CountingSet<IVsProject>();
    public UnguardedCallbackMerger UnguardedCallbacks { get { return myUnguardedCallbacks; } }
    #endregion

    /// <summary>
    /// Always true here: this manager owns the real VS solution rather than a standalone one.
    /// </summary>
    public override bool IsRealSolutionOwner
    {
      get { return true; }
    }

    /// <summary>
    /// Enqueues the completion task before asking VS to open the file, so the callback runs when
    /// the scheduler reaches the Done and BuildProjectModel stage of the load this open triggers.
    /// The open itself is deferred through the merger, and HResultHelpers.Assert reports a failing
    /// HRESULT from OpenSolutionFile.
    /// </summary>
    public void StartOpenExistingSolution(FileSystemPath solutionFilePath, Action callback)
    {
      myScheduler.EnqueueTask(new SolutionLoadTask(
        "Trigger load completed...",
        SolutionLoadTaskKinds.Done | SolutionLoadTaskKinds.BuildProjectModel,
        callback));

      myUnguardedCallbacks.ExpectUnguardedCallback(
        () => HResultHelpers.Assert(myVsSolution.OpenSolutionFile(5, solutionFilePath.FullPath), "Could not open the solution file."));
    }

    /// <summary>
    /// Blocking version of StartOpenExistingSolution. It pumps one message per loop iteration until
    /// the enqueued task sets done, then returns whatever CurrentSolution is at that moment.
    /// </summary>
    public ISolution OpenExistingSolution(FileSystemPath solutionFilePath)
    {
      var done = false;
      myScheduler.EnqueueTask(
        new SolutionLoadTask(
          "Trigger load completed...",
          SolutionLoadTaskKinds.Done | SolutionLoadTaskKinds.BuildProjectModel,
          () => { done = true; }));

      myUnguardedCallbacks.ExpectUnguardedCallback(
        () => HResultHelpers.Assert(myVsSolution.OpenSolutionFile(5, solutionFilePath.FullPath), "Could not open the solution file."));

      while (!done)
        myUnguardedCallbacks.ExpectUnguardedCallback(() => JetDispatcher.PumpMessagesOnce());

      return CurrentSolution;
    }

    public PlatformManager PlatformManager { get; private set; }
    public ChangeManager ChangeManager { get; private set; }
    protected Lifetime Lifetime { get; private set; }

    /// <summary>
    /// The bracket is bound to the intersection of the caller's lifetime and this manager's
    /// lifetime. The project is added now and removed as soon as either lifetime ends.
    /// </summary>
    public void IgnoreEventsFromVsProject(Lifetime lifetime, IVsProject vsProject)
    {
      var intersection = Lifetimes.CreateIntersection2(lifetime, Lifetime);
      intersection.Lifetime.AddBracket(
        () => myVsProjectsToIgnoreEventsFrom.Add(vsProject),
        () => myVsProjectsToIgnoreEventsFrom.Remove(vsProject));
    }

    /// <summary>
    /// Stores the dependencies, then subscribes to the VS event sources. The first lifetime action
    /// unadvises all three subscriptions and clears the unload bookkeeping; the second clears the
    /// ignore set.
    /// </summary>
    public VSSolutionManager(
      Lifetime lifetime, IPartsCatalogueSet catalogueSet, IComponentContainer componentContainer,
      IShellLocks locks,
      IVsSolutionBuildManager2 vsSolutionBuildManager2,
      IVsTrackProjectDocuments2 vsTrackProjectDocuments2,
      VsSelection vsSelection, IVsSolution vsSolution, IThreading threading, PlatformManager platformManager,
      ChangeManager changeManager, ProductConfigurations productConfigurations,
      IEnumerable<IQuerySolutionCloseHandler> solutionCloseHandlers,
      ProjectPropertiesFactory projectPropertiesFactory,
      ProjectFlavoursFactory projectFlavoursFactory, ISolutionLoadTasksScheduler scheduler)
      : base(locks, solutionCloseHandlers, catalogueSet, componentContainer, productConfigurations, lifetime, scheduler)
    {
      myProjectFlavoursFactory = projectFlavoursFactory;
      Lifetime = lifetime;
      myVsSolution = vsSolution;
      myThreading = threading;
      PlatformManager = platformManager;
      ChangeManager = changeManager;
      myProjectPropertiesFactory = projectPropertiesFactory;

      myVsSolution.AdviseSolutionEvents(this, out mySolutionEventsCookie);
      myTrackProjectDocuments = vsTrackProjectDocuments2;
      myTrackProjectDocuments.AdviseTrackProjectDocumentsEvents(this, out myTrackProjectDocumentsEventsCookie);
      vsSelection.Selection.AddRemove.Advise_Remove(lifetime, OnVsSelectionChanged);

      myVsSolutionBuildManager2 = vsSolutionBuildManager2;
      myVsSolutionBuildManager2.AdviseUpdateSolutionEvents(this, out myUpdateSolutionEventsCookie);

      // The merger is created with ExecuteIfNotInRholock, and it is bound to the same lifetime, so
      // queued callbacks stop with the manager.
      myUnguardedCallbacks = new UnguardedCallbackMerger(lifetime, threading.ReentrancyGuard, UnguardedCallbackMerger.BehaviorFlags.ExecuteIfNotInRholock);
      Lifetime.AddAction(() =>
      {
        myVsSolution.UnadviseSolutionEvents(mySolutionEventsCookie);
        myTrackProjectDocuments.UnadviseTrackProjectDocumentsEvents(myTrackProjectDocumentsEventsCookie);
        myVsSolutionBuildManager2.UnadviseUpdateSolutionEvents(myUpdateSolutionEventsCookie);

        myUnloadedProjects.Clear();
        myProjectsBeingUnloaded.Clear();
      });
      Lifetime.AddAction(() => myVsProjectsToIgnoreEventsFrom.Clear());
    }

    /// <summary>
    /// Accepts only the current solution and throws for null or any other instance. The close
    /// request to VS is deferred through the merger, so true means only that it was queued, not
    /// that the solution is already closed.
    /// </summary>
    public bool CloseSolution(ISolution solution)
    {
      if (solution == null)
        throw new ArgumentNullException("solution");
      if (solution != CurrentSolution)
      {
        throw new InvalidOperationException(string.Format("Cannot close this solution because it's not the current VS solution."));
      }

      myUnguardedCallbacks.ExpectUnguardedCallback(() =>
        myVsSolution.CloseSolutionElement(0, null, 0));
      return true;
    }

    public int OnAfterCloseSolution(object pUnkReserved)
    {
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Handles a reload after an unload, and only once the solution is Ready. If the stub was
    /// recorded in myUnloadedProjects, the unloaded-project manager is told the project with that
    /// guid is back and the entry is dropped. The synchronizer then replaces the stub hierarchy
    /// with the real one.
    /// </summary>
    public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
    {
      if (pStubHierarchy == null)
        return VSConstants.S_OK;
      if (SolutionLoadState != SolutionLoadStates.Ready)
        return VSConstants.S_OK;

      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterLoadProject", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          Guid guid;
          if (myUnloadedProjects.TryGetValue(pStubHierarchy, out guid))
          {
            UnloadedProjectSupportManager.GetInstance(CurrentSolution).AfterProjectReloaded(guid);
            myUnloadedProjects.Remove(pStubHierarchy);
          }
          var projectModelSynchronizer = GetProjectModelSynchronizer(CurrentSolution);
          projectModelSynchronizer.OnRemoveHierarchy(pStubHierarchy);
          projectModelSynchronizer.OnAddHierarchy(pRealHierarchy, true);
        }
      });

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Acts only when fAdded is 1. With no solution instance yet, a newly opened project makes this
    /// manager open the VS solution, unless the hierarchy has side effects or is the
    /// miscellaneous-files hierarchy. With an instance, the hierarchy is added to the model only in
    /// the Ready state; projects opened while loading are not added here.
    /// </summary>
    public virtual int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
    {
      Logger.LogMessage(LoggingLevel.INFO, "OnAfterOpenProject, fAdded:{0}", fAdded);
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterOpenProject", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (fAdded == 1)
          {
            if (CurrentSolutionInstance == null)
            {
              if (VsHierarchyEx.IsHierarchyWithSideEffects(pHierarchy))
              {
                Logger.LogMessage("Ignoring hierarchy with side effects in OnAfterOpenProject");
                return;
              }

              if (VsHierarchyEx.IsMiscFilesHierarchy(pHierarchy, ComponentContainer.GetComponent<VsLocalizer>()))
                return;

              // afterOpenSolution is true here, so a project opened without a solution file still
              // yields a model solution under DUMMY_SOLUTION_FILE.
              OpenVSSolution(true, true);
            }
            else
            {
              if (SolutionLoadState == SolutionLoadStates.Ready)
              {
                var projectModelSynchronizer = GetProjectModelSynchronizer(CurrentSolution);
                projectModelSynchronizer.OnAddHierarchy(pHierarchy, true);
              }
            }
          }
        }
      });

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Only reacts when fNewSolution is 0. It first goes through the dispatcher and then the
    /// merger, so OpenVSSolution runs later on the dispatcher and outside the reentrancy guard.
    /// </summary>
    public virtual int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
    {
      Logger.LogMessage(LoggingLevel.INFO, "VSSolutionManager::OnAfterOpenSolution");
      if (fNewSolution == 0)
        ((IThreading) Locks).Dispatcher.BeginInvoke(Lifetime, "OnAfterOpenSolution", () =>
        {
          myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "VSSolutionManager::OnAfterOpenSolution", () => { OpenVSSolution(true, true); });
        });

      return VSConstants.S_OK;
    }

    public ProjectModelSynchronizer GetProjectModelSynchronizer(ISolution solution)
    {
      return solution.GetComponent<ProjectModelSynchronizer>();
    }

    /// <summary>
    /// Reads the path from VS and leaves early when there is none. If the current solution already
    /// has that path nothing happens; a different path closes the current instance first. The state
    /// is set to Opening before the instance is created. When sync is false, EnqueueLoadFromCache
    /// gets the element before CreateSolutionInstance.
    /// </summary>
    protected void OpenVSSolution(bool openSolution, bool sync)
    {
      FileSystemPath file;
      if (!TryGetSolutionFilePath(openSolution, out file))
        return;

      if (CurrentSolution != null)
      {
        if (file == CurrentSolution.SolutionFilePath)
          return;

        CloseSolutionInstance(CurrentSolutionInstance);
      }

      SolutionLoadState = SolutionLoadStates.Opening;

      var solutionElement = new SolutionElement(file, this, ChangeManager, Locks, PlatformManager);
      if (!sync)
        EnqueueLoadFromCache(solutionElement);
      CreateSolutionInstance(solutionElement);
    }

    /// <summary>
    /// Hook for cache-based loading when OpenVSSolution is called with sync false; does nothing in
    /// this class.
    /// </summary>
    protected virtual void EnqueueLoadFromCache(SolutionElement solutionElement)
    {
    }

    /// <summary>
    /// Returns false in two cases: VS reports no solution file and afterOpenSolution is false, or
    /// the FileSystemPath constructor throws for the reported string. With afterOpenSolution true
    /// and no file, the path becomes DUMMY_SOLUTION_FILE.
    /// </summary>
    protected bool TryGetSolutionFilePath(bool afterOpenSolution, out FileSystemPath solutionFilePath)
    {
      solutionFilePath = null;

      string userFile;
      string bstrSolutionFile;
      string bstrUserOptsFile;

      HResultHelpers.Assert(myVsSolution.GetSolutionInfo(out bstrUserOptsFile, out bstrSolutionFile, out userFile), "Could not get the solution info.");

      if (bstrSolutionFile == null && afterOpenSolution)
        bstrSolutionFile = DUMMY_SOLUTION_FILE;

      if (bstrSolutionFile == null)
        return false;

      try
      {
        solutionFilePath = new FileSystemPath(bstrSolutionFile);
      }
      catch (Exception)
      {
        solutionFilePath = null;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Only handles real removals (fRemoved is 1) in the Ready state, and covers three cases.
    /// First, the hierarchy is being unloaded: the project's guid is recorded against its stub, if
    /// the project is known to the model. Second, the hierarchy is itself a stub of an unloaded
    /// project: its guid is forgotten and the unloaded project reported removed. Otherwise a known
    /// project is reported removed. In every case the hierarchy is then removed from the
    /// synchronizer.
    /// </summary>
    public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
    {
      if (SolutionLoadState != SolutionLoadStates.Ready)
        return VSConstants.S_OK;

      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnBeforeCloseProject", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (fRemoved == 1)
          {
            if (CurrentSolution != null)
            {
              if (!CurrentSolution.IsValid())
                return;

              var synchronizer = GetProjectModelSynchronizer(CurrentSolution);
              using (Locks.UsingReadLock())
              {
                // Looked up before OnRemoveHierarchy at the end, because after that the
                // synchronizer no longer knows this hierarchy's project.
                var project = synchronizer.TryGetProjectItemByHierarchyItem(VsHierarchyItem.CreateRoot(pHierarchy), false) as IProject;
                IVsHierarchy stubHierarchy;
                if (myProjectsBeingUnloaded.TryGetValue(pHierarchy, out stubHierarchy))
                {
                  if (project != null)
                  {
                    UnloadedProjectSupportManager.GetInstance(CurrentSolution).BeforeProjectUnloaded(project);
                    // Remove before Add avoids a duplicate-key exception when the same stub is
                    // recorded twice.
                    myUnloadedProjects.Remove(stubHierarchy);
                    myUnloadedProjects.Add(stubHierarchy, project.Guid);
                  }
                  myProjectsBeingUnloaded.Remove(pHierarchy);
                }
                else
                {
                  Guid projectGuid;
                  if (myUnloadedProjects.TryGetValue(pHierarchy, out projectGuid))
                  {
                    UnloadedProjectSupportManager.GetInstance(CurrentSolution).BeforeUnloadedProjectRemoved(projectGuid);
                    myUnloadedProjects.Remove(pHierarchy);
                  }
                  else
                  {
                    if (project != null)
                      UnloadedProjectSupportManager.GetInstance(CurrentSolution).BeforeProjectRemoved(project);
                  }
                }
              }
              synchronizer.OnRemoveHierarchy(pHierarchy);
            }
          }
        }
      });

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Closes the model's solution instance when VS is about to close its solution; the work is
    /// deferred through the merger like the other handlers.
    /// </summary>
    public int OnBeforeCloseSolution(object pUnkReserved)
    {
      Logger.LogMessage(LoggingLevel.INFO, "VSSolutionManager::OnBeforeCloseSolution");
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnBeforeCloseSolution", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution != null)
          {
            CloseSolutionInstance(CurrentSolutionInstance);
          }
        }
      });

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Runs synchronously, not through the merger, so the pair is recorded before the close-project
    /// callback for the same hierarchy is queued. Remove then Add lets a repeated unload replace
    /// the stub instead of throwing.
    /// </summary>
    public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
    {
      if (SolutionLoadState != SolutionLoadStates.Ready)
        return VSConstants.S_OK;

      myProjectsBeingUnloaded.Remove(pRealHierarchy);
      myProjectsBeingUnloaded.Add(pRealHierarchy, pStubHierarchy);
      return VSConstants.S_OK;
    }

    /// <summary>
    /// The query callbacks never veto: pfCancel is left untouched.
    /// </summary>
    public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
    {
      return VSConstants.S_OK;
    }

    #region IVsSolutionEvents2 Members

    public int OnAfterMergeSolution(object pUnkReserved)
    {
      return VSConstants.S_OK;
    }

    #endregion

    /// <summary>
    /// The children open and close notifications are not used by the model; they only return S_OK.
    /// </summary>
    public int OnAfterClosingChildren(IVsHierarchy pHierarchy)
    {
      return VSConstants.S_OK;
    }

    public int OnAfterOpeningChildren(IVsHierarchy pHierarchy)
    {
      return VSConstants.S_OK;
    }

    public int OnBeforeClosingChildren(IVsHierarchy pHierarchy)
    {
      return VSConstants.S_OK;
    }

    public int OnBeforeOpeningChildren(IVsHierarchy pHierarchy)
    {
      return VSConstants.S_OK;
    }

    #region IVsTrackProjectDocumentsEvents2 Members

    public int OnAfterAsynchOpenProject(IVsHierarchy pHierarchy, int fAdded)
    {
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Parent changes are forwarded only while a valid solution exists; otherwise the event is
    /// dropped.
    /// </summary>
    public int OnAfterChangeProjectParent(IVsHierarchy pHierarchy)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterChangeProjectParent", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          if (!CurrentSolution.IsValid())
            return;

          GetProjectModelSynchronizer(CurrentSolution).HandleChangeProjectParent(pHierarchy);
        }
      });
      return VSConstants.S_OK;
    }

    public int OnAfterRenameProject(IVsHierarchy pHierarchy)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterRenameProject", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          if (!CurrentSolution.IsValid())
            return;

          GetProjectModelSynchronizer(CurrentSolution).HandleRenameProject(pHierarchy);
        }
      });
      return VSConstants.S_OK;
    }

    public int OnQueryChangeProjectParent(IVsHierarchy pHierarchy, IVsHierarchy pNewParentHier, ref int pfCancel)
    {
      return VSConstants.S_OK;
    }

    /// <summary>
    /// The map is built right away on the VS callback thread, while the arrays are current, and
    /// only queued if projects remain after filtering out ignored ones. false tells HandleAdd these
    /// are directories; OnAfterAddFilesEx passes true.
    /// </summary>
    public int OnAfterAddDirectoriesEx(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags)
    {
      var addedItemsMap = CreateAddedItemsMap(cProjects, cDirectories, rgpProjects, rgFirstIndices,
        rgpszMkDocuments);

      if (!CollectionUtil.IsEmpty(addedItemsMap))
      {
        myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterAddDirectoriesEx", () =>
        {
          using (Locks.UsingReadLock())
          {
            if (CurrentSolution == null)
              return;
            if (!CurrentSolution.IsValid())
              return;

            GetProjectModelSynchronizer(CurrentSolution).HandleAdd(addedItemsMap, false);
          }
        });
      }

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Builds a project-to-paths map from the VS index arrays and then removes every ignored
    /// project. It stops early once the map is empty. Example: two projects with one ignored yields
    /// a map holding only the other project's paths.
    /// </summary>
    private OneToSetMap<IVsProject, string> CreateAddedItemsMap(int cProjects, int cFiles, IVsProject[] rgpProjects,
      int[] rgFirstIndices, string[] rgpszMkDocuments)
    {
      var addedItemsMap = AddedFilesOrFoldersUtil.CreateByAddedFilesOrDirectories(cProjects, cFiles, rgpProjects,
        rgFirstIndices, rgpszMkDocuments);

      foreach (var vsProject in myVsProjectsToIgnoreEventsFrom.GetItems())
      {
        if (CollectionUtil.IsEmpty(addedItemsMap))
          break;
        addedItemsMap.RemoveKey(vsProject);
      }
      return addedItemsMap;
    }

    public int OnAfterAddFilesEx(
      int cProjects, int cFiles, IVsProject[] rgpProjects,
      int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags)
    {
      var addedItemsMap = CreateAddedItemsMap(cProjects, cFiles, rgpProjects, rgFirstIndices,
        rgpszMkDocuments);

      if (!CollectionUtil.IsEmpty(addedItemsMap))
      {
        myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterAddFilesEx", () =>
        {
          using (Locks.UsingReadLock())
          {
            if (CurrentSolution == null)
              return;
            if (!CurrentSolution.IsValid())
              return;

            GetProjectModelSynchronizer(CurrentSolution).HandleAdd(addedItemsMap, true);
          }
        });
      }

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Removals are not filtered by the ignore set, and the raw arrays are captured by the deferred
    /// callback.
    /// </summary>
    public int OnAfterRemoveDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterRemoveDirectories", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          if (!CurrentSolution.IsValid())
            return;

          GetProjectModelSynchronizer(CurrentSolution).HandleRemove(cDirectories, rgpProjects, rgFirstIndices, rgpszMkDocuments, false);
        }
      });

      return VSConstants.S_OK;
    }

    public int OnAfterRemoveFiles(
      int cProjects, int cFiles, IVsProject[] rgpProjects,
      int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterRemoveFiles", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          if (!CurrentSolution.IsValid())
            return;

          GetProjectModelSynchronizer(CurrentSolution).HandleRemove(cFiles, rgpProjects, rgFirstIndices, rgpszMkDocuments, true);
        }
      });

      return VSConstants.S_OK;
    }

    public int OnAfterRenameDirectories(
      int cProjects, int cDirs,
      IVsProject[] rgpProjects,
      int[] rgFirstIndices,
      string[] rgszMkOldNames,
      string[] rgszMkNewNames,
      VSRENAMEDIRECTORYFLAGS[] rgFlags)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterRenameDirectories", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          if (!CurrentSolution.IsValid())
            return;

          // Every entry of a directory rename is flagged as a directory, one flag per element of
          // rgFlags.
          GetProjectModelSynchronizer(CurrentSolution).HandleRename(cDirs, rgpProjects, rgFirstIndices,
            rgszMkOldNames, rgszMkNewNames, rgFlags.Select(_ => true).ToArray());
        }
      });

      return VSConstants.S_OK;
    }

    public int OnAfterRenameFiles(
      int cProjects, int cFiles,
      IVsProject[] rgpProjects,
      int[] rgFirstIndices,
      string[] rgszMkOldNames,
      string[] rgszMkNewNames,
      VSRENAMEFILEFLAGS[] rgFlags)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnAfterRenameFiles", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;
          if (!CurrentSolution.IsValid())
            return;

          // For file renames each entry is flagged as a directory only if its
          // VSRENAMEFILEFLAGS_Directory bit is set.
          GetProjectModelSynchronizer(CurrentSolution).HandleRename(cFiles, rgpProjects, rgFirstIndices,
            rgszMkOldNames, rgszMkNewNames, rgFlags.Select(vsrenamefileflags => (vsrenamefileflags & VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_Directory) != 0).ToArray());
        }
      });

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Source-control status changes and all query callbacks below are not used; they return S_OK
    /// without cancelling.
    /// </summary>
    public int OnAfterSccStatusChanged(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryRemoveDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryRemoveFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryRenameDirectories(IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
    {
      return VSConstants.S_OK;
    }

    public int OnQueryRenameFiles(IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames,
      VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults)
    {
      return VSConstants.S_OK;
    }

    #endregion

    /// <summary>
    /// Picks up a solution VS already has open at startup. openSolution is false, so when VS
    /// reports no solution file nothing is opened and no dummy solution is made.
    /// </summary>
    public virtual void OnAfterStartup()
    {
      if (CurrentSolution == null)
      {
        using (Locks.UsingReadLock())
        {
          OpenVSSolution(false, true);
        }
      }
    }

    protected bool SolutionPersistenceEnabled
    {
      get { return true; }
    }

    /// <summary>
    /// Closes any open solution instance under a read lock before the shell shuts down.
    /// </summary>
    void IComponentStartupShutdown.OnBeforeShutdown()
    {
      using (Locks.UsingReadLock())
      {
        if (CurrentSolution != null)
          CloseSolutionInstance(CurrentSolutionInstance);
      }
    }

    /// <summary>
    /// Subscribed in the constructor through Advise_Remove. Validity is checked before queueing and
    /// again inside, because the solution can close between the two. Only hierarchy items that map
    /// to project files get their file information loaded.
    /// </summary>
    private void OnVsSelectionChanged([NotNull] AddRemoveEventArgs<VsHierarchyItem> addRemoveEventArgs)
    {
      if (addRemoveEventArgs == null)
        throw new ArgumentNullException("addRemoveEventArgs");

      if (CurrentSolution == null || !CurrentSolution.IsValid())
        return;
      Locks.ExecuteOrQueueReadLock("VSSolutionManager.OnSelectionChanged", () =>
      {
        if (CurrentSolution == null || !CurrentSolution.IsValid())
          return;
        var projectModelSynchronizer = GetProjectModelSynchronizer(CurrentSolution);

        var hierarchyItem = addRemoveEventArgs.Value;
        if (hierarchyItem == null)
          return;
        var item = projectModelSynchronizer.TryGetProjectItemByHierarchyItem(hierarchyItem, false) as IProjectFile;
        if (item != null)
          projectModelSynchronizer.LoadFileInformation(hierarchyItem, item, true);
      });
    }

    public int UpdateSolution_Begin(ref int pfCancelUpdate)
    {
      return VSConstants.S_OK;
    }

    /// <summary>
    /// After a build finishes, output assemblies are refreshed whether or not it succeeded, but
    /// only when a solution instance exists and is Ready.
    /// </summary>
    public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
    {
      ((IThreading) Locks).ExecuteOrQueue("VsSolutionManager.UpdateSolution_Done", () =>
      {
        if (CurrentSolutionInstance != null)
          if (SolutionLoadState == SolutionLoadStates.Ready)
            CurrentSolutionInstance.Solution.UpdateOutputAssemblies();
      });
      return VSConstants.S_OK;
    }

    public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
    {
      return VSConstants.S_OK;
    }

    public int UpdateSolution_Cancel()
    {
      return VSConstants.S_OK;
    }

    /// <summary>
    /// Configuration changes are forwarded to the synchronizer whenever a solution exists; unlike
    /// most handlers, validity is not checked here.
    /// </summary>
    public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
    {
      myUnguardedCallbacks.ExecuteOrQueueOrMerge(Lifetime, "OnActiveProjectCfgChange", () =>
      {
        using (Locks.UsingReadLock())
        {
          if (CurrentSolution == null)
            return;

          var synchronizer = GetProjectModelSynchronizer(CurrentSolution);
          synchronizer.OnActiveProjectCfgChange(pIVsHierarchy);
        }
      });

      return VSConstants.S_OK;
    }

    /// <summary>
    /// Both factories come from the constructor and are exposed unchanged to the base class.
    /// </summary>
    public override ProjectPropertiesFactory ProjectPropertiesFactory
    {
      get { return myProjectPropertiesFactory; }
    }

    public override ProjectFlavoursFactory ProjectFlavoursFactory
    {
      get { return myProjectFlavoursFactory; }
    }
  }
}
