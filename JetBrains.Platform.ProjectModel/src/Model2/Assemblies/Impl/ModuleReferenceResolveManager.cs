/*
 * Resolves module-to-assembly references to assembly files and records the outcome. Resolve first
 * checks an in-memory cache keyed by reference target and source module. On a miss it asks the
 * assembly-to-assembly resolver for assembly sources or the project-to-assembly resolver for
 * project sources. UpdateReferenceAndFire writes a result, or null to clear it, into both the
 * cache and the resolve store. Only when the resolved file object changes does it build a
 * reference-target change and hand it to the batch change manager, after the current change
 * completes, through the update thread. Resolve jobs run on the project model update thread,
 * either synchronously under the locks or queued for this component's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.model2.Assemblies.AssemblyToAssemblyResolvers;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.model2.Assemblies.ProjectToAssemblyResolvers;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.Transaction;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  [SolutionInstanceComponent]
  public class ModuleReferenceResolveManager : IModuleReferenceResolveManager
  {
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    private readonly PlatformManager myPlatformManager;
    private readonly IProjectModelUpdateThread myProjectModelUpdateThread;
    private readonly IProjectModelBatchChangeManager myBatchChangeManager;
    private readonly IModuleReferencesResolveStore myReferencesResolveStore;
    private readonly AssemblyToAssemblyReferencesResolveManager myAssemblyToAssemblyReferencesResolveManager;
    private readonly ProjectToAssemblyReferencesResolveManager myProjectToAssemblyReferencesResolveManager;
    private readonly ChangeManager myChangeManager;
    private readonly AssemblyInfoCache myAssemblyInfoCache;
    /// <summary>
    /// Resolvers stay in this list while both the registering lifetime and this component's
    /// lifetime are alive; see RegisterResolver.
    /// </summary>
    private readonly List<IModuleToAssemblyReferenceResolver> myRegisteredResolvers = new List<IModuleToAssemblyReferenceResolver>();

    /// <summary>
    /// Results per reference target and source module. UpdateReferenceAndFire fills it, null
    /// results included, and ResetCache and WipeReferencesResolve clear it.
    /// </summary>
    private readonly AssemblyReferenceResolveCache myAssemblyNameResolveCache = new AssemblyReferenceResolveCache();

    public ModuleReferenceResolveManager(
        [NotNull] Lifetime lifetime,
        [NotNull] IShellLocks locks,
        [NotNull] PlatformManager platformManager,
        [NotNull] AssemblyCollection assemblyCollection,
        [NotNull] IProjectModelUpdateThread projectModelUpdateThread,
        [NotNull] IProjectModelBatchChangeManager batchChangeManager,
        [NotNull] IModuleReferencesResolveStore referencesResolveStore,
        [NotNull] AssemblyToAssemblyReferencesResolveManager assemblyToAssemblyReferencesResolveManager,
        [NotNull] ProjectToAssemblyReferencesResolveManager projectToAssemblyReferencesResolveManager,
        ChangeManager changeManager,
        AssemblyInfoCache assemblyInfoCache)
    {
      // Only the parameters marked NotNull are checked; changeManager and assemblyInfoCache are
      // stored as given.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (locks == null) throw new ArgumentNullException("locks");
      if (platformManager == null) throw new ArgumentNullException("platformManager");
      if (assemblyCollection == null) throw new ArgumentNullException("assemblyCollection");
      if (projectModelUpdateThread == null) throw new ArgumentNullException("projectModelUpdateThread");
      if (batchChangeManager == null) throw new ArgumentNullException("batchChangeManager");
      if (referencesResolveStore == null) throw new ArgumentNullException("referencesResolveStore");
      if (assemblyToAssemblyReferencesResolveManager == null) throw new ArgumentNullException("assemblyToAssemblyReferencesResolveManager");
      if (projectToAssemblyReferencesResolveManager == null) throw new ArgumentNullException("projectToAssemblyReferencesResolveManager");

      myLifetime = lifetime;
      myLocks = locks;
      myPlatformManager = platformManager;
      myProjectModelUpdateThread = projectModelUpdateThread;
      myBatchChangeManager = batchChangeManager;
      myReferencesResolveStore = referencesResolveStore;
      myAssemblyToAssemblyReferencesResolveManager = assemblyToAssemblyReferencesResolveManager;
      myProjectToAssemblyReferencesResolveManager = projectToAssemblyReferencesResolveManager;
      myChangeManager = changeManager;
      myAssemblyInfoCache = assemblyInfoCache;
    }

    private ChangeManager ChangeManager
    { get { return myChangeManager; } }

    private IProjectModelBatchChangeManager BatchChangeManager
    {
      get { return myBatchChangeManager; }
    }

    private PlatformManager PlatformManager
    {
      get { return myPlatformManager; }
    }

    private IModuleReferencesResolveStore ReferencesResolveStore
    {
      get { return myReferencesResolveStore; }
    }

    public void ResetCache()
    {
      myAssemblyNameResolveCache.ResetCache();
    }

    /// <summary>
    /// The bracket lives on the intersection of the two lifetimes, so the resolver is added at once
    /// and removed when either lifetime ends, whichever comes first.
    /// </summary>
    private void RegisterResolver(Lifetime lifetime, IModuleToAssemblyReferenceResolver resolver)
    {
      Lifetimes.CreateIntersection(lifetime, myLifetime).AddBracket(
        () => myRegisteredResolvers.Add(resolver),
        () => myRegisteredResolvers.Remove(resolver));
    }

    /// <summary>
    /// The job gets this manager and the locks but is not started here; callers decide whether it
    /// runs synchronously or queued.
    /// </summary>
    private ResolveReferencesJob CreateResolveJob(IEnumerable<IModuleToAssemblyReference> references)
    {
      return new ResolveReferencesJob(references, this, myLocks);
    }

    public void ResolveAssemblyReferences(IEnumerable<IModuleToAssemblyReference> references)
    {
      // Takes the read lock and then the write lock before running the job synchronously on the
      // update thread, so the caller blocks until the whole batch is resolved.
      using (myLocks.UsingReadLock())
      using (myLocks.UsingWriteLock())
        myProjectModelUpdateThread.ExecuteSync(CreateResolveJob(references));
    }

    public void QueueResolveAssemblyReferences(IEnumerable<IModuleToAssemblyReference> references)
    {
      // The queued job is bound to this component's lifetime rather than to a caller's lifetime.
      myProjectModelUpdateThread.EnqueueJob(myLifetime, CreateResolveJob(references));
    }

    /// <summary>
    /// Runs continuation once, under the read lock, the first time the update thread reports
    /// becoming idle after this call; if lifetime ends first, it never runs.
    /// </summary>
    public void ExecuteOnceAfterAllDone(Lifetime lifetime, Action continuation)
    {
      Lifetimes.Define(lifetime, null, (def, lifeOnce) => myProjectModelUpdateThread.IsIdle.Change.Advise(lifeOnce, a =>
      {
        // Acknowledging notifications and transitions to busy are ignored. Terminating the
        // definition before the continuation runs ends the subscription, so later idle transitions
        // don't run it again.
        if (a.IsAcknowledging) return;
        if (!a.New) return;
        def.Terminate();
        using (myLocks.UsingReadLock()) continuation();
      }), (ILogger) null);

      // The empty job gives the update thread work to finish, so an idle transition can follow
      // even when nothing else is queued.
      myProjectModelUpdateThread.EnqueueJob(lifetime, new EmptyJob());
    }

    /// <summary>
    /// Returns null when no resolver finds a file, or when the source is neither an assembly nor a
    /// project. A cache hit returns at once; a miss resolves but does not write the cache here.
    /// </summary>
    public AssemblyReferenceResolveResult Resolve(AssemblyReferenceTarget referenceTarget, IModule referenceSource)
    {
      var fromCache = myAssemblyNameResolveCache.TryGet(referenceTarget, referenceSource);
      if (fromCache != null)
        return fromCache;

      return Logger.Catch(() =>
      {
        var assembly = referenceSource as IAssembly;
        if (assembly != null)
        {
          // The assembly's own file locations, with nulls dropped, are the base from which the
          // referenced assembly name is searched.
          var locations = assembly.GetFiles().SelectNotNull(x => x.Location).ToArray();
          var resolvedFilename = myAssemblyToAssemblyReferencesResolveManager.ResolveReference(locations, referenceTarget.AssemblyName);
          if (resolvedFilename == null)
            return null;
          return new AssemblyReferenceResolveResult(resolvedFilename);
        }

        var project = referenceSource as IProject;
        if (project != null)
        {
          var fileName = myProjectToAssemblyReferencesResolveManager.ResolveReference(referenceTarget, project);
          if (fileName == null)
            return null;

          return new AssemblyReferenceResolveResult(fileName);
        }
        // Any other IModule kind is logged as an error and treated as unresolved.
        Logger.LogError(GetType().Name + @": unknown reference source - " + referenceSource.GetType().FullName);
        return null;
      });
    }

    /// <summary>
    /// Clears the whole cache, not just the given references. Then, under the write lock, it marks
    /// each still-valid reference unresolved; invalid references are skipped.
    /// </summary>
    public void WipeReferencesResolve(IEnumerable<IModuleToAssemblyReference> references)
    {
      ResetCache();
      using (myLocks.UsingWriteLock())
        foreach (var reference in references.Where(reference => reference.IsValid()))
          UpdateReferenceAndFire(reference, null);
    }

    private AssemblyReferenceResolveCache AssemblyNameResolveCache
    { get { return myAssemblyNameResolveCache; } }

    /// <summary>
    /// Needs the concrete store and reference base types; the casts throw InvalidCastException for
    /// other implementations. A null resolveResult clears the stored result.
    /// </summary>
    public void UpdateReferenceAndFire(IModuleToAssemblyReference reference, [CanBeNull] AssemblyReferenceResolveResult resolveResult)
    {
      var referencesResolveStore = (ModuleReferencesResolveStore) ReferencesResolveStore;
      var concreteReference = (ModuleToAssemblyReferenceBase) reference;
      var oldFile = referencesResolveStore.GetAssemblyFileResolveResult(concreteReference);

      // The cache is written before the comparison below, so even an unchanged result, null
      // included, becomes a cache entry.
      AssemblyNameResolveCache.SetResolveInfo(reference.ReferenceTarget, reference.OwnerModule, resolveResult);

      IAssemblyFile newFile = null;
      if (resolveResult == null)
      {
        referencesResolveStore.InvalidateResolveResult(concreteReference);
      }
      else
      {
        newFile = referencesResolveStore.SetResolveResult(concreteReference, resolveResult);
      }

      // Files are compared by reference, and both null counts as equal; if the store hands back
      // the same object as before, no change is reported.
      if (newFile == oldFile) return;

      var oldAssembly = oldFile != null ? oldFile.Assembly : null;
      var newAssembly = newFile != null ? newFile.Assembly : null;

      ProjectModelChange moduleReferenceChange = null;

      // If the reference implements both interfaces, the assembly-to-assembly change built below
      // replaces this one.
      var projectToAssembly = reference as IProjectToAssemblyReference;
      if (projectToAssembly != null)
        moduleReferenceChange = new ProjectReferenceTargetChange(projectToAssembly, ProjectModelChangeType.REFERENCE_TARGET, oldAssembly, newAssembly).Propagate();

      var assemblyToAssembly = reference as IAssemblyToAssemblyReference;
      if (assemblyToAssembly != null)
        moduleReferenceChange = new AssemblyReferenceTargetChange(assemblyToAssembly, ProjectModelChangeType.REFERENCE_TARGET, oldAssembly, newAssembly).Propagate();

      // A reference of neither kind throws here, after the store and cache have already been
      // updated.
      if (moduleReferenceChange == null)
        throw new NotSupportedException(string.Format("Not supported reference type '{0}'", reference));

      // The change is reported later, so validity is checked again at that point; a reference
      // removed in between reports nothing.
      ExecuteActionSafe("UpdateReferenceAndFire", () =>
        {
          if (reference.IsValid())
            ChangeManager.ExecuteAfterChange(() => ProjectModelChangeUtil.OnChange(BatchChangeManager, moduleReferenceChange));
        });
    }

    /// <summary>
    /// Wraps action so that it runs after the change manager's current change. The update thread,
    /// under the given name, may run it now, queue it, or merge it with other UI actions.
    /// </summary>
    private void ExecuteActionSafe(string name, Action action)
    {
      Action foo = () => myChangeManager.ExecuteAfterChange(action);
      myProjectModelUpdateThread.ExecuteOrQueueOrMergeUI(myLifetime, name, foo);
    }
  }

  /// <summary>
  /// Does nothing; ExecuteOnceAfterAllDone queues it so the update thread has a job to complete.
  /// </summary>
  public class EmptyJob : Job
  {
    public override void Do(IProgressIndicator progress)
    {
    }

    public override string Description
    {
      get { return @"Empty job"; }
    }
  }
}
