/*
 * Turns project-model change deltas for the solution into notifications on the resolve store and
 * into queued assembly-reference resolves. Execute walks each ProjectModelChange with a nested
 * visitor that fires store events, resets the resolve manager cache and calls QueueResolve.
 * QueueResolve and QueueAssemblyRefresh run their work at once, or park it in two locked queues
 * while SuspendHardOperations is true. When that property returns to false, the parked work plus
 * every currently unresolved reference is processed under a write lock. ApplyAssemblyChanges
 * re-reads changed assembly files, moves files whose MVID changed to a matching or new assembly,
 * then wipes and re-queues the affected references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.Transaction;
using JetBrains.ProjectModel.model2.Assemblies.Impl;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel.Assemblies.Impl
{
  [SolutionComponent]
  public class ModuleReferenceResolveSync : IChangeProvider
  {
    private readonly ChangeManager myChangeManager;
    private readonly ModuleReferencesResolveStore myStore;
    private readonly ISolution mySolution;
    private readonly AssemblyGC myAssemblyGc;
    private readonly IModuleReferenceResolveManager myReferenceResolveManager;
    private readonly IShellLocks myLocks;
    private readonly AssemblyCollection myAssemblyCollection;
    private readonly PlatformManager myPlatformManager;
    private readonly IProjectModelUpdateThread myProjectModelUpdateThread;
    private readonly Property<bool> mySuspendHardOperations;
    /// <summary>
    /// References parked by QueueResolve while hard operations are suspended; each access locks the
    /// collection itself, because the resume callback drains it separately.
    /// </summary>
    private readonly ICollection<IModuleToAssemblyReference> myResolveQueue = new ChunkHashSet<IModuleToAssemblyReference>();
    /// <summary>
    /// Assemblies parked by QueueAssemblyRefresh during suspension, guarded the same way as the
    /// resolve queue.
    /// </summary>
    private readonly ICollection<Assembly> myRefreshQueue = new ChunkHashSet<Assembly>();
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    private readonly EffectiveReferencedAssemblyNamesExtractor myAssemblyNamesExtractor;

    public ModuleReferenceResolveSync(Lifetime lifetime, ChangeManager changeManager, ModuleReferencesResolveStore store,
      ISolution solution, AssemblyGC assemblyGc, IModuleReferenceResolveManager referenceResolveManager,
      IShellLocks locks, AssemblyCollection assemblyCollection,
      IProjectModelUpdateThread projectModelUpdateThread, 
      PlatformManager platformManager, AssemblyInfoCache assemblyInfoCache,
      EffectiveReferencedAssemblyNamesExtractor assemblyNamesExtractor)
    {
      myChangeManager = changeManager;
      myStore = store;
      mySolution = solution;
      myAssemblyGc = assemblyGc;
      myReferenceResolveManager = referenceResolveManager;
      myLocks = locks;
      myAssemblyCollection = assemblyCollection;
      myProjectModelUpdateThread = projectModelUpdateThread;
      myPlatformManager = platformManager;
      myAssemblyInfoCache = assemblyInfoCache;
      myAssemblyNamesExtractor = assemblyNamesExtractor;
      // Registering as a provider with a dependency on the solution is what lets Execute find the
      // solution's ProjectModelChange in each change map.
      changeManager.RegisterChangeProvider(lifetime, this);
      changeManager.AddDependency(lifetime, this, mySolution);
      // Starts at false, so by default refreshes and resolves run immediately instead of being
      // queued.
      mySuspendHardOperations = new Property<bool>(lifetime, "SuspendResolve", false);
      mySuspendHardOperations.Change.Advise_NoAcknowledgement(lifetime, arg =>
      {
        // Only the transition to false (resume) drains the queues; setting the property to true
        // does nothing here besides making later queue calls buffer.
        if (arg.HasNew && arg.New == false)
        {
          // The drain runs under a read lock, either now or once one can be taken, and is tied to
          // the component lifetime.
          myLocks.ExecuteOrQueueReadLockEx(lifetime, "mySuspendHardOperations.Fired", delegate
          {
            // The overridable hook runs before any refresh or resolve, so subclasses can change
            // the structure first.
            UpdateProjectStructure();
            List<Assembly> toRefresh;
            lock (myRefreshQueue)
            {
              // Snapshot and clear inside the lock, so the slow work below runs without holding
              // the queue lock.
              toRefresh = myRefreshQueue.ToList();
              myRefreshQueue.Clear();
            }

            // A set, so a reference that was both queued and still unresolved in the store is
            // resolved once.
            var toResolve = new HashSet<IModuleToAssemblyReference>();

            lock (myResolveQueue)
            {
              toResolve.AddRange(myResolveQueue);
              myResolveQueue.Clear();
            }

            // Unresolved references are retried even if nothing was queued during the suspension.
            toResolve.AddRange(myStore.UnresolvedToAssemblyReferences);

            using (myLocks.UsingWriteLock())
            {
              // Invalid assemblies are skipped; Refresh returns a delegate that is invoked at
              // once, wrapped in Logger.Catch so one failing refresh is logged and the rest still
              // run.
              toRefresh.Where(assembly => assembly.IsValid()).ForEach(assembly => Logger.Catch(() => assembly.Refresh()()));
              // The validity check itself is wrapped in Logger.Catch, so a reference whose check
              // throws is logged.
              myReferenceResolveManager.QueueResolveAssemblyReferences(toResolve.Where(assemblyReference => Logger.Catch(() => assemblyReference.IsValid())));
            }
          });
        }
      });

    }

    /// <summary>
    /// Empty by default; called at the start of each resume drain.
    /// </summary>
    protected virtual void UpdateProjectStructure()
    {      
    }

    public Property<bool> SuspendHardOperations
    {
      get { return mySuspendHardOperations; }
    }

    /// <summary>
    /// Queues every valid unresolved reference directly on the resolve manager, without checking
    /// the suspension flag.
    /// </summary>
    public void ReResolveUnresolvedReferences()
    {
      myReferenceResolveManager.QueueResolveAssemblyReferences(myStore.UnresolvedToAssemblyReferences.Where(assemblyReference => Logger.Catch(() =>assemblyReference.IsValid())));
    }

    /// <summary>
    /// The project's assembly references are copied into a list first, then the whole resolve cache
    /// is reset, and the list goes through the suspension-aware QueueResolve.
    /// </summary>
    public void InvalidateReferences(IProject project)
    {
      var references = new List<IModuleToAssemblyReference>(((IModule)project).GetReferences().OfType<IModuleToAssemblyReference>());
      myReferenceResolveManager.ResetCache();
      QueueResolve(references);
    }

    public object Execute(IChangeMap changeMap)
    {
      var changeDelta = changeMap.GetChange<ProjectModelChange>(mySolution);
      // No delta for this solution, or the solution is closing: nothing is queued or fired.
      if (changeDelta == null || changeDelta.IsClosingSolution)
        return null;

      var visitor = new MyVisitor(this);
      changeDelta.Accept(visitor);
      return null;
    }

    private class MyVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      private readonly ModuleReferenceResolveSync myOwner;

      public MyVisitor(ModuleReferenceResolveSync owner)
      {
        myOwner = owner;
      }

      /// <summary>
      /// Removal and property change are checked separately, so one delta can both remove and
      /// update; an update re-queues the assembly's own references.
      /// </summary>
      public override void VisitAssemblyDelta(AssemblyChange assemblyChange)
      {
        base.VisitAssemblyDelta(assemblyChange);
        if (assemblyChange.IsRemoved)
          myOwner.myStore.FireAssemblyRemoved(assemblyChange.Assembly);
        if (assemblyChange.IsPropertiesChanged)
        {
          myOwner.myStore.FireAssemblyUpdated(assemblyChange.Assembly);
          myOwner.QueueResolve(assemblyChange.Assembly.GetReferences().OfType<IModuleToAssemblyReference>());
        }
      }

      public override void VisitDelta(ProjectModelChange changeDelta)
      {
        base.VisitDelta(changeDelta);
        var project = changeDelta.ProjectModelElement as IProject;
        if (project == null)
          return;

        if (changeDelta.IsAdded)
        {
          myOwner.myStore.FireProjectAdded(project);
          myOwner.myReferenceResolveManager.ResetCache();
        }
        // A property change is only treated as invalidation when the project was not also added or
        // removed in the same delta; an added project gets ResetCache via the branch above
        // instead.
        if (changeDelta.IsPropertiesChanged && !changeDelta.IsAdded && !changeDelta.IsRemoved)
          myOwner.InvalidateReferences(project);
        if (changeDelta.IsRemoved)
          myOwner.myStore.FireProjectRemoved(project);
      }

      public override void VisitProjectReferenceDelta(ProjectReferenceChange projectReferenceChange)
      {
        base.VisitProjectReferenceDelta(projectReferenceChange);
        // Both casts are tried independently, so project-to-project and module-to-assembly
        // references are each handled by their own block.
        var projectToProjectReference = projectReferenceChange.ProjectToModuleReference as IProjectToProjectReference;
        if (projectToProjectReference != null)
        {
          if (projectReferenceChange.IsAdded)
            myOwner.myStore.FireProjectReferenceAdded(projectToProjectReference);
          if (projectReferenceChange.IsRemoved)
            myOwner.myStore.FireProjectReferenceRemoved(projectToProjectReference);
          // Moving out is handled like removal; moving in like addition, but with the resolve
          // cache reset first.
          if (projectReferenceChange.IsMovedOut)
            myOwner.myStore.FireProjectReferenceRemoved(projectToProjectReference);
          if (projectReferenceChange.IsMovedIn)
          {
            myOwner.myReferenceResolveManager.ResetCache();
            myOwner.myStore.FireProjectReferenceAdded(projectToProjectReference);
          }
        }
        var projectAssemblyRef = projectReferenceChange.ProjectToModuleReference as IModuleToAssemblyReference;
        if (projectAssemblyRef != null)
        {
          // Removal drops the reference from the store directly, while addition only queues it for
          // resolving.
          if (projectReferenceChange.IsRemoved)
            myOwner.myStore.RemoveReference(projectAssemblyRef);
          if (projectReferenceChange.IsAdded)
            myOwner.QueueResolve(new[] { projectAssemblyRef });
          if (projectReferenceChange.IsMovedOut)
            myOwner.myStore.RemoveReference(projectAssemblyRef);
          if (projectReferenceChange.IsMovedIn)
          {
            myOwner.myReferenceResolveManager.ResetCache();
            myOwner.QueueResolve(new[] { projectAssemblyRef });
          }
        }
      }

      /// <summary>
      /// Added and moved-in references are queued for resolving (moved-in after a cache reset);
      /// removed and moved-out ones are reported to the store.
      /// </summary>
      public override void VisitAssemblyReferenceDelta(AssemblyReferenceChange assemblyReferenceChange)
      {
        base.VisitAssemblyReferenceDelta(assemblyReferenceChange);
        var assemblyRef = assemblyReferenceChange.AssemblyToAssemblyReference;
        if (assemblyReferenceChange.IsAdded)
          myOwner.QueueResolve(new[] { assemblyRef });
        if (assemblyReferenceChange.IsRemoved)
          myOwner.myStore.FireAssemblyReferenceRemoved(assemblyRef);
        if (assemblyReferenceChange.IsMovedOut)
          myOwner.myStore.FireAssemblyReferenceRemoved(assemblyRef);
        if (assemblyReferenceChange.IsMovedIn)
        {
          myOwner.myReferenceResolveManager.ResetCache();
          myOwner.QueueResolve(new[] { assemblyRef });
        }
      }
    }

    /// <summary>
    /// Must be called on the dispatcher thread; an empty list returns before the write lock is
    /// taken.
    /// </summary>
    public void ApplyAssemblyChanges(List<IAssemblyFile> assemblyFiles)
    {
      myLocks.Dispatcher.AssertAccess();

      if(assemblyFiles.IsEmpty())
        return;

      using(myLocks.UsingWriteLock())
      {
        var refreshAssemblies = new List<Assembly>();
        var updatedAssemblyFiles = new List<Pair<FileSystemPath, AssemblyNameInfo>>();

        // Groups all AssemblyFileChange notifications of the loop into one batch.
        using(new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
        {
          // Each element is cast to AssemblyFile, so another IAssemblyFile implementation throws
          // InvalidCastException here.
          foreach(AssemblyFile assemblyFile in assemblyFiles)
          {
            Logger.LogMessage(LoggingLevel.VERBOSE, "AssemblyFile.ApplyFileSystemChange, file:{0}", assemblyFile.AssemblyName);
            Assembly assembly = (Assembly)assemblyFile.Assembly;
            // Fresh data is read from the file location through the info cache; the old data is
            // kept to pass into the change.
            var assemblyFileData = new AssemblyFileData(assemblyFile.Location, myAssemblyInfoCache);
            IAssemblyFileData oldAssemblyData = assemblyFile.Data;
            // Update file data anyway
            if(assemblyFileData.Mvid == assembly.Mvid)
            {
              // MVIDs are the same - we just need to reconfigure references
              assemblyFile.Data = assemblyFileData;

              var assemblyChange = new AssemblyFileChange(assemblyFile, ProjectModelChangeType.EXTERNAL_CHANGE, assembly, oldAssemblyData);
              ProjectModelChangeUtil.OnChange(mySolution.BatchChangeManager, assemblyChange);
              continue;
            }
            // Different MVID: the file gets the new data, is detached from its current assembly,
            // and that assembly is queued for refresh.
            assemblyFile.Data = assemblyFileData;

            var change = new AssemblyFileChange(assemblyFile, ProjectModelChangeType.EXTERNAL_CHANGE, assembly, oldAssemblyData);
            ProjectModelChangeUtil.OnChange(mySolution.BatchChangeManager, change);
            assembly.RemoveAssemblyFile(assemblyFile);

            refreshAssemblies.Add(assembly);
            // Candidates share the file's extension and assembly name, falling back to the old
            // assembly's name when the file has none, and are keyed by MVID.
            IDictionary<Guid, Assembly> assemblyByMvid =
              myAssemblyCollection.FindAssembliesByIdentity(
                assemblyFile.Location.ExtensionWithDot,
                assemblyFile.AssemblyName ?? assembly.AssemblyName);
            Assembly updatedAssembly;
            // If an assembly with the file's MVID already exists, the file joins it; otherwise a
            // new Assembly is built around the file and added to the collection. Either way the
            // location and name are recorded for the reference lookup below.
            if(assemblyByMvid.TryGetValue(assemblyFile.Mvid, out updatedAssembly))
            {
              updatedAssembly.AddAssemblyFile(assemblyFile);
              updatedAssemblyFiles.Add(Pair.Of(assemblyFile.Location, assemblyFile.AssemblyName));
            }
            else
            {
              // Create new assembly
              var newAssembly = new Assembly(mySolution, myPlatformManager,
                assemblyFile.AssemblyName ?? assembly.AssemblyName, null, myChangeManager,
                assemblyFile, myAssemblyCollection, myLocks, myProjectModelUpdateThread, myAssemblyNamesExtractor);
              myAssemblyCollection.AddAssembly(newAssembly);
              updatedAssemblyFiles.Add(Pair.Of(assemblyFile.Location, assemblyFile.AssemblyName));
            }
          }
        }
        // Affected references are those pointing at the assemblies that lost a file, plus those
        // matching an updated file's path or name; the set removes duplicates.
        var modified = new JetHashSet<IModuleToAssemblyReference>(refreshAssemblies.SelectMany(assembly => 
          myStore.GetReferencesToAssembly(assembly)).Union(updatedAssemblyFiles.SelectMany(pair =>
            myStore.GetReferencesToAssemblyByAssemblyNameOrHintPath(pair.First, pair.Second))), null);
        // Nothing references the changed assemblies, so wiping, GC and queuing are skipped.
        if(modified.IsEmpty())
          return;

        //Do not clean caches inside change manager
        using(new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
          myReferenceResolveManager.WipeReferencesResolve(modified);
        // Each step closes its own batch before the next starts: resolves are wiped first, then
        // the assembly GC runs, then refresh and resolve are queued.
        using(new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
          myAssemblyGc.ForceGC();
        using(new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
        {
          // Both calls respect the suspension flag, so during suspension they only fill the
          // queues.
          QueueAssemblyRefresh(refreshAssemblies);
          QueueResolve(modified);
        }
      }

    }

    /// <summary>
    /// While suspended, all assemblies are buffered and validity is checked at drain time;
    /// otherwise valid ones are refreshed now by invoking the returned delegate.
    /// </summary>
    private void QueueAssemblyRefresh(IEnumerable<Assembly> assemblies)
    {
      if (mySuspendHardOperations.Value)
        lock (myRefreshQueue)
          myRefreshQueue.AddRange(assemblies);
      else
        assemblies.Where(assembly => assembly.IsValid()).ForEach(assembly => assembly.Refresh()());
    }

    /// <summary>
    /// Same pattern for references: buffer while suspended, otherwise pass only valid references to
    /// the resolve manager.
    /// </summary>
    private void QueueResolve(IEnumerable<IModuleToAssemblyReference> references)
    {
      if (mySuspendHardOperations.Value)
        lock (myResolveQueue)
          myResolveQueue.AddRange(references);
      else
        myReferenceResolveManager.QueueResolveAssemblyReferences(references.Where(assemblyReference => assemblyReference.IsValid()));
    }
  }
}
