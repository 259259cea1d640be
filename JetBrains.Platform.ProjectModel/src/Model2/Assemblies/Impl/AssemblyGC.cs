/*
 * Schedules garbage collection of the solution's assembly model and works out the assemblies an
 * assembly effectively references. AssemblyGC owns a grouping event, created with a five-second
 * interval, whose handler first asks the registered suspenders. If any objects, the handler
 * re-fires the event; otherwise it enqueues a ProjectModelGCJob on the project model update
 * thread. The event is fired whenever a change to the solution touches an assembly, an assembly
 * file or a module-to-module reference, and a synchronous GC is forced when the component's
 * lifetime ends. EffectiveReferencedAssemblyNamesExtractor starts from the referenced names in an
 * assembly's metadata and lets each registered provider patch that list in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.ProjectModel.model2.Assemblies.Impl {
  [SolutionInstanceComponent]
  public class AssemblyGC {
    #region fields

    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly AssemblyCollection myAssemblyCollection;
    [NotNull] private readonly ISolution mySolution;
    [NotNull] private readonly IShellLocks myLocks;
    [NotNull] private readonly IProjectModelUpdateThread myProjectModelUpdateThread;
    /// <summary>
    /// Interval given to the grouping event that drives GC runs.
    /// </summary>
    [NotNull] private readonly TimeSpan myGCInterval = TimeSpan.FromSeconds(5);
    [NotNull] private readonly GroupingEvent myGCEvent;
    [NotNull] private readonly IModuleReferencesResolveStore myModuleReferencesResolveStore;

    /// <summary>
    /// Callbacks that postpone GC while any of them returns true. The list is locked on itself
    /// because the event handler reads it and AddSuspender changes it.
    /// </summary>
    [NotNull] private readonly IList<Func<bool>> mySuspenders = new List<Func<bool>>();

    #endregion

    #region ctor/dtor

    public AssemblyGC([NotNull] Lifetime lifetime, [NotNull] AssemblyCollection assemblyCollection, [NotNull] ISolution solution, [NotNull] IShellLocks locks, [NotNull] IProjectModelUpdateThread projectModelUpdateThread, [NotNull] ChangeManager changeManager, [NotNull] IModuleReferencesResolveStore moduleReferencesResolveStore) {
      myLifetime = lifetime;
      myAssemblyCollection = assemblyCollection;
      mySolution = solution;
      myLocks = locks;
      myProjectModelUpdateThread = projectModelUpdateThread;
      myModuleReferencesResolveStore = moduleReferencesResolveStore;
      // On lifetime termination ForceGC runs one last synchronous collection, unless the solution
      // is no longer valid.
      myLifetime.AddAction(ForceGC);
      myGCEvent = myLocks.GroupingEvents.CreateEvent(myLifetime, "AssemblyCollection.GC", myGCInterval,
                                                     Rgc.Guarded, () =>
        {
          List<Func<bool>> suspenders;
          lock (mySuspenders) {
            // The suspenders are copied under the lock and called outside it, so a slow suspender
            // doesn't hold the lock against AddSuspender.
            suspenders = mySuspenders.ToList();
          }
          // A suspended GC is re-queued rather than dropped, so it tries again on a later firing
          // of the event.
          if (suspenders.Any(assemblyGCSuspender => assemblyGCSuspender())) {
            EnqueueGC();
            return;
          }
          // The collection itself runs as a job on the update thread, not inside this handler.
          projectModelUpdateThread.EnqueueJob(myLifetime, new ProjectModelGCJob(myAssemblyCollection, myLocks, myGCEvent, myModuleReferencesResolveStore, projectModelUpdateThread));
        }
      );

      //GC events    
      changeManager.Changed2.Advise(myLifetime, args =>
        {
          // Only changes rooted at this solution are inspected; any other change is ignored.
          var solutionChange = args.ChangeMap.GetChange<ProjectModelChange>(mySolution);
          if (solutionChange == null)
            return;
          // Every delta in the change tree is visited, and the three type checks are independent,
          // so one change can call EnqueueGC several times.
          RecursiveProjectModelChangeDeltaVisitorEx.VisitDeltasRecursively(solutionChange, delta =>
            {
            var referenceTarget = delta.ProjectModelElement as IAssembly;
            if (referenceTarget != null) 
              EnqueueGC();

            var assemblyFile = delta.ProjectModelElement as IAssemblyFile;
            if (assemblyFile != null) 
              EnqueueGC();

            IModuleToModuleReference moduleRef = delta.ProjectModelElement as IModuleToModuleReference;
            if (moduleRef != null) 
              EnqueueGC();
            }
          );
        }
      );
      return;
    }

    #endregion

    /// <summary>
    /// The suspender is added as soon as the bracket opens and removed when the given lifetime
    /// terminates.
    /// </summary>
    public void AddSuspender(Lifetime lifetime, Func<bool> suspender) {
      lifetime.AddBracket(()=> {lock (mySuspenders) {mySuspenders.Add(suspender);}},
        () => {lock (mySuspenders) { mySuspenders.Remove(suspender);}});
    }
    /// <summary>
    /// This only signals the grouping event; the GC itself runs later from the event's handler.
    /// </summary>
    public void EnqueueGC() {
      myGCEvent.FireIncoming();
    }

    public void ForceGC() {
      // If invalidation cause is solution we should avoid GC
      if (!mySolution.IsValid())
        return;
      // Runs the job at once on the calling thread with no GC event and a null progress indicator,
      // without consulting the suspenders.
      new ProjectModelGCJob(myAssemblyCollection, myLocks, null, myModuleReferencesResolveStore, myProjectModelUpdateThread).Do(NullProgressIndicator.Instance);
    }
  }
}

namespace JetBrains.ProjectModel.Model2.Assemblies.Interfaces {
  [ShellComponent]
  public class EffectiveReferencedAssemblyNamesExtractor {
    [NotNull] private readonly IEnumerable<ICustomReferencedAssemblyNamesProvider> myProviders;

    public EffectiveReferencedAssemblyNamesExtractor([NotNull] IEnumerable<ICustomReferencedAssemblyNamesProvider> providers) {
      myProviders = providers;
    }

    [NotNull]
    public IEnumerable<AssemblyNameInfo> GetReferencedAssemblies([NotNull] IMetadataAssembly assembly) {
      // The metadata names are copied into a list so that providers get a concrete collection;
      // with no providers, these names are returned unchanged.
      ICollection<AssemblyNameInfo> answer = assembly.ReferencedAssembliesNames.ToList();
      foreach (var customReferencedAssemblyNamesReaderExtension in myProviders) {
        // Providers apply in enumeration order, and each one receives the previous provider's
        // result.
        answer = customReferencedAssemblyNamesReaderExtension.PatchReferencedAssemblies(assembly, answer);
      }
      return answer;
    }
  }
}
