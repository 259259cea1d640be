/*
 * Keeps a set of project files that have unsaved in-memory edits and saves them on request through
 * registered trackers. Each tracker reports timestamp changes through the change manager. Execute
 * moves each reported file into or out of the modified set and passes all the events on as one
 * combined TimestampChange. A nested per-solution component drops removed files from the set when
 * project model changes arrive. SaveAll works on a snapshot of the set, can let BeforeFilesSaved
 * handlers choose files or cancel, and then asks the trackers to save each chosen file.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  [ShellComponent]
  public sealed class InMemoryChangeManager : IInMemoryChangeManager, IChangeProvider
  {
    /// <summary>
    /// One instance exists per solution. It shares the parent's modified-file set and only ever
    /// removes entries from it.
    /// </summary>
    [SolutionComponent]
    private class InMemorySolutionChangeManager : IChangeProvider
    {
      private readonly ISolution mySolution;
      private readonly InMemoryChangeManager myMemoryChangeManager;

      private class MyChangeDeltaVisitor : RecursiveProjectModelChangeDeltaVisitor
      {
        private readonly InMemoryChangeManager myInMemoryChangeManager;

        public MyChangeDeltaVisitor(InMemoryChangeManager inMemoryChangeManager)
        {
          myInMemoryChangeManager = inMemoryChangeManager;
        }
        
        public override void VisitItemDelta(ProjectItemChange change)
        {
          base.VisitItemDelta(change);
          // Removed files leave the set, so a later SaveAll does not try to save them.
          if (change.IsRemoved)
          {
            var projectFile = change.ProjectModelElement as IProjectFile;
            if (projectFile != null) 
              myInMemoryChangeManager.myModifiedFiles.Remove(projectFile);
          }
        }
      }

      public InMemorySolutionChangeManager(Lifetime lifetime, ISolution solution, ChangeManager changeManager,
                                           InMemoryChangeManager memoryChangeManager)
      {
        mySolution = solution;
        myMemoryChangeManager = memoryChangeManager;
        changeManager.RegisterChangeProvider(lifetime, this);
        // Declaring the solution as a dependency lets Execute look up the ProjectModelChange keyed
        // by that solution.
        changeManager.AddDependency(lifetime, this, mySolution);
      }

      public object Execute(IChangeMap changeMap)
      {
        var change = changeMap.GetChange<ProjectModelChange>(mySolution);
        // While the solution is closing, removals are ignored.
        if (change != null && !change.IsClosingSolution)
        {
          change.Accept(new MyChangeDeltaVisitor(myMemoryChangeManager));
        }
        return null;
      }
    }

    private readonly Lifetime myLifetime;
    private readonly ChangeManager myChangeManager;
    private readonly List<IInMemoryFileChangeTracker> myTrackers = new List<IInMemoryFileChangeTracker>();
    /// <summary>
    /// Holds files with in-memory edits not yet saved. Execute fills it, and saves and file
    /// removals empty it.
    /// </summary>
    private readonly WeakHashSet<IProjectFile> myModifiedFiles = new WeakHashSet<IProjectFile>();

    public InMemoryChangeManager(Lifetime lifetime, ChangeManager changeManager)
    {
      myLifetime = lifetime;
      myChangeManager = changeManager;
      myChangeManager.RegisterChangeProvider(lifetime, this);
    }

    public void RegisterInMemoryTracker(Lifetime lifetime, IInMemoryFileChangeTracker inMemoryFileChangeTracker)
    {
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      if (inMemoryFileChangeTracker == null) throw new System.ArgumentNullException("inMemoryFileChangeTracker");

      // The registration is bound to the intersection of the caller's lifetime and this
      // component's lifetime, so it ends as soon as either one ends.
      Lifetime intersection = Lifetimes.CreateIntersection2(new[] {lifetime, myLifetime}).Lifetime;

      myTrackers.Add(intersection, inMemoryFileChangeTracker);
      // Makes the tracker a dependency of this provider, so its TimestampChange can be looked up
      // in the change map that Execute reads.
      myChangeManager.AddDependency(intersection, this, inMemoryFileChangeTracker);
    }

    public object Execute(IChangeMap changeMap)
    {
      var deltaEvents = new List<TimestampChangedEventArgs>();
      foreach (var tracker in myTrackers)
      {
        var timestampChange = changeMap.GetChange<TimestampChange>(tracker);
        if (timestampChange != null)
        {
          foreach (var args in timestampChange.GetTimestampChangedEventArgs())
          {
            // A file still differing from its last reconciled state is added to the set. A file
            // that no longer differs is taken out.
            if (args.File.HasChangedInMemorySinceLastReconciliation)
              myModifiedFiles.Add(args.File);
            else
              myModifiedFiles.Remove(args.File);
            
            deltaEvents.Add(args);
          }
        }
      }

      // A TimestampChange is returned even when no tracker reported anything; its event list is
      // then empty.
      return new TimestampChange(deltaEvents);
    }

    public void SaveAll()
    {
      // Saves modified files of every solution without raising BeforeFilesSaved.
      SaveAll(null, false);
    }

    internal bool SaveAll(ISolution solution, bool raiseEvent)
    {
      // Working on a copy lets the loop below remove files from myModifiedFiles while iterating.
      // When a solution is given, invalid files and files of other solutions are left out. For
      // example, with two solutions open, only the given solution's files are saved.
      var fileSet = new JetHashSet<IProjectFile>(myModifiedFiles);
      var affectedFilesArray = solution != null
                                 ? fileSet.Where(file => file.IsValid() && file.GetSolution() == solution).ToArray()
                                 : fileSet.ToArray();

      // Having nothing to save counts as success.
      if (affectedFilesArray.Length == 0)
        return true;

      var eventArgs = new BeforeFilesSavedEventArgs(affectedFilesArray);
      if (raiseEvent)
      {
        if (BeforeFilesSaved != null)
          BeforeFilesSaved(eventArgs);
      }
      else
      {
        // Without the event, every file is marked for saving, as if a handler had accepted all of
        // them.
        foreach (var file in eventArgs.GetFilesToSave())
          eventArgs.SetNeedSave(file, true);
      }

      // A handler may cancel. Then no file is saved and the set stays unchanged.
      if (eventArgs.IsCanceled)
        return false;

      foreach (var projectFile in affectedFilesArray)
      {
        if (eventArgs.NeedSave(projectFile))
        {
          // The filter tests the file, not the tracker, so a valid file goes to every tracker and
          // an invalid one goes to none.
          bool IsValid(IInMemoryFileChangeTracker tracker) => projectFile.IsValid();

          foreach (var tracker in myTrackers.Where(IsValid))
          {
            tracker.SaveFile(projectFile);
          }

          // Only saved files leave the set; files not chosen stay pending for the next call.
          myModifiedFiles.Remove(projectFile);
        }
      }

      return true;
    }

    public event BeforeFilesSavedEventHandler BeforeFilesSaved;
  }
}
