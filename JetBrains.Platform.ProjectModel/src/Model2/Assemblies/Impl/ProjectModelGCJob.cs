/*
 * Collects assemblies and assembly files that nothing keeps alive. Mark takes an interruptible
 * read lock and snapshots all items as unreachable, then walks from the assemblies held by
 * cookies. It follows valid module-to-assembly references through the resolve store and strikes
 * every item it reaches. It also records the collection's timestamp. Sweep is handed to the update
 * thread's scheduler, takes the write lock, and disposes the survivors only if the timestamp is
 * unchanged; otherwise, and on cancellation, the grouping event is fired so the job runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  internal class ProjectModelGCJob : Job
  {
    private readonly AssemblyCollection myAssemblyCollection;
    private readonly IShellLocks myLocks;
    /// <summary>
    /// When null, Do installs no write-lock interruption, and a changed timestamp or a cancellation
    /// just ends the run without requeueing.
    /// </summary>
    [CanBeNull] private readonly GroupingEvent myRequeEvent;
    private readonly IModuleReferencesResolveStore myModuleReferencesResolveStore;
    private readonly IProjectModelUpdateThread myProjectModelUpdateThread;
    /// <summary>Initializes a new instance of <see cref="T:ProjectModelGCJob"/>.</summary>
    public ProjectModelGCJob(AssemblyCollection assemblyCollection, IShellLocks locks, [CanBeNull] GroupingEvent requeEvent, IModuleReferencesResolveStore moduleReferencesResolveStore, IProjectModelUpdateThread projectModelUpdateThread)
    {
      this.myAssemblyCollection = assemblyCollection;
      this.myLocks = locks;
      this.myRequeEvent = requeEvent;
      this.myModuleReferencesResolveStore = moduleReferencesResolveStore;
      this.myProjectModelUpdateThread = projectModelUpdateThread;
    }
    /// <summary>
    /// Human-readable description for the job which is capable to execute. 
    /// </summary>
    public override string Description
    {
      get
      {
        return "Mark and Sweep assembly files";
      }
    }
    private void Mark(IProgressIndicator progress, out HashSet<IAssembly> unreachableAssemblies, out HashSet<IAssemblyFile> unreachableAssemblyFiles, out int timeStamp)
    {
      using (TryReadLockCookie.Create(progress, this.myLocks, null))
      {
        IList<IAssembly> allAssemblies = this.myAssemblyCollection.GetAllAssemblies();
        ICollection<IAssemblyFile> allAssemblyFiles = this.myAssemblyCollection.GetAllAssemblyFiles();
        unreachableAssemblyFiles = new HashSet<IAssemblyFile>(allAssemblyFiles);
        unreachableAssemblies = new HashSet<IAssembly>(allAssemblies);
        // Read under the same lock as the snapshot, so Sweep can tell whether the collection
        // changed after marking.
        timeStamp = this.myAssemblyCollection.Timestamp;
        IList<IAssemblyCookie> cookies = this.myAssemblyCollection.Cookies;
        JetHashSet<IAssembly> rootAssemblies = new JetHashSet<IAssembly>(cookies.Count);
        foreach (IAssemblyCookie assemblyCookie in cookies)
        {
          rootAssemblies.Add(assemblyCookie.Assembly);
          unreachableAssemblies.Remove(assemblyCookie.Assembly);
          // A cookie also pins its own assembly file, even if no reference resolves to it.
          unreachableAssemblyFiles.Remove(assemblyCookie.AssemblyFile);
        }
        InterruptableActivityCookie.CheckAndThrow(progress);
        List<IAssembly> assembliesToVisit = new List<IAssembly>(allAssemblies.Count);
        assembliesToVisit.AddRange(rootAssemblies);
        // A depth-first walk using the list as a stack. An assembly is pushed only when Remove
        // succeeds, so each is visited once and reference cycles end.
        while (assembliesToVisit.Count > 0)
        {
          IAssembly assembly = assembliesToVisit.Last<IAssembly>();
          assembliesToVisit.RemoveAt(assembliesToVisit.Count - 1);
          foreach (IModuleToAssemblyReference assemblyReference in assembly.GetReferences().OfType<IModuleToAssemblyReference>().Where<IModuleToAssemblyReference>(reference => reference.IsValid()))
          {
            // A resolved file is only marked reachable; traversal continues solely through
            // resolved assemblies.
            IAssemblyFile resolvedAssemblyFile = this.myModuleReferencesResolveStore.GetAssemblyFileResolveResult(assemblyReference);
            if (resolvedAssemblyFile != null)
              unreachableAssemblyFiles.Remove(resolvedAssemblyFile);
            IAssembly resolvedAssembly = this.myModuleReferencesResolveStore.GetResolveResult(assemblyReference);
            if (resolvedAssembly != null && unreachableAssemblies.Remove(resolvedAssembly))
              assembliesToVisit.Add(resolvedAssembly);
          }
          InterruptableActivityCookie.CheckAndThrow(progress);
        }
      }
    }
    private void Sweep(ICollection<IAssembly> unreachableAssemblies, ICollection<IAssemblyFile> unreachableAssemblyFiles, int timeStamp, GroupingEvent requeEvent)
    {
      // Read lock, then write lock, the same nesting ExecuteSync uses.
      using (this.myLocks.UsingReadLock())
      {
        using (this.myLocks.UsingWriteLock())
        {
          // Any change since Mark may have made unreachable items reachable again, so nothing is
          // disposed and the job is requeued instead.
          if (this.myAssemblyCollection.Timestamp != timeStamp)
          {
            if (requeEvent != null)
              requeEvent.FireIncoming();
          }
          else
          {
            // Files are disposed before assemblies, and each Dispose has its own try so one
            // failure is logged without stopping the rest.
            foreach (IAssemblyFile disposable in unreachableAssemblyFiles)
            {
              try
              {
                disposable.Dispose();
              }
              catch (Exception ex)
              {
                Logger.LogException(ex);
              }
            }
            foreach (IAssembly disposable in unreachableAssemblies)
            {
              try
              {
                disposable.Dispose();
              }
              catch (Exception ex)
              {
                Logger.LogException(ex);
              }
            }
          }
        }
      }
    }
    public override void Do(IProgressIndicator progress)
    {
      // Captured so the handler can tell write-lock requests made by other threads from this one.
      Thread currentThread = Thread.CurrentThread;
      Lifetimes.Using(lifetime =>
      {
        try
        {
          if (this.myRequeEvent != null)
          {
            bool interrupted = false;
            EventHandler<BeforeAcquiringWriteLockEventArgs> onAcquireWriteLockInvoked = (sender, args) =>
            {
              // Another thread asking for a blocking, non-try write lock sets the flag, which
              // makes the interruptible cookie's checks in Mark throw. The flag is not cleared
              // again within this run.
              interrupted = !ReferenceEquals(Thread.CurrentThread, currentThread) && !args.IsTryAcquire;
            };
            lifetime.AddDispose(new InterruptableActivityCookie(() => interrupted));
            // The handler is attached only for the duration of this Do call.
            lifetime.AddBracket(() => this.myLocks.BeforeAcquiringWriteLock += onAcquireWriteLockInvoked, () => this.myLocks.BeforeAcquiringWriteLock -= onAcquireWriteLockInvoked);
          }
          HashSet<IAssembly> unreachableAssemblies;
          HashSet<IAssemblyFile> unreachableAssemblyFiles;
          int timeStamp;
          this.Mark(progress, out unreachableAssemblies, out unreachableAssemblyFiles, out timeStamp);
          // Runs at once on the dispatcher thread, otherwise is queued under a read lock with an
          // eternal lifetime, so Sweep may run after Do returns; the timestamp check covers
          // changes made in between.
          this.ExecuteActionSafe("ProjectModeGC.Job.Sweep", () => this.Sweep(unreachableAssemblies, unreachableAssemblyFiles, timeStamp, this.myRequeEvent));
        }
        catch (Exception ex)
        {
          // Cancellation is not an error here: it requeues the job. Any other exception is
          // rethrown.
          if (ex.ContainsProcessCancelledException())
          {
            if (this.myRequeEvent != null)
              this.myRequeEvent.FireIncoming();
          }
          else
            throw;
        }
      });
    }
    private void ExecuteActionSafe(string name, Action action)
    {
      this.myProjectModelUpdateThread.ExecuteOrQueueOrMergeUI(EternalLifetime.Instance, name, action);
    }
  }
}
