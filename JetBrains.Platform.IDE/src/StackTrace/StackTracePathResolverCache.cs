/*
 * Solution-wide index from file name to project files. It is built lazily on the first lookup by
 * visiting every project file in the solution. It is discarded whenever the change manager reports
 * a project-model change for this solution, so the next lookup rebuilds it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.IDE.StackTrace
{
  [SolutionComponent]
  public class StackTracePathResolverCache
  {
    private readonly ISolution mySolution;
    private readonly object myLock = new object();
    /// <summary>
    /// Null means not yet built or stale. Once built, its keys compare ignoring case.
    /// </summary>
    private OneToListMap<string, IProjectFile> myNameToFile;

    public StackTracePathResolverCache(Lifetime lifetime, ISolution solution, ChangeManager changeManager)
    {
      mySolution = solution;
      if (changeManager != null)
        changeManager.Changed2.Advise(lifetime, OnChanged);
    }

    void OnChanged(ChangeEventArgs args)
    {
      var change = args.ChangeMap.GetChange<ProjectModelChange>(mySolution);
      if (change != null)
      {
        lock (myLock)
          myNameToFile = null;
      }
    }

    public System.Collections.Generic.IList<IProjectFile> GetProjectFiles(string name)
    {
      // Double-checked locking: a non-null map is read without the lock, and the map is built
      // under the lock only if it is still null after re-reading.
      var map = myNameToFile;
      if (map == null)
      {
        lock (myLock)
        {
          map = myNameToFile;
          if (map == null)
          {
            map = new OneToListMap<string, IProjectFile>(StringComparer.OrdinalIgnoreCase);
            mySolution.Accept(new CollectorVisitor(map));
            myNameToFile = map;
          }
        }
      }

      return map[name];
    }

    private class CollectorVisitor : RecursiveProjectVisitor
    {
      private readonly OneToListMap<string, IProjectFile> myMap;

      public CollectorVisitor(OneToListMap<string, IProjectFile> map)
      {
        myMap = map;
      }

      /// <summary>
      /// Every project file is added under its own name, so files with equal names in different
      /// folders share one key.
      /// </summary>
      public override void VisitProjectFile(IProjectFile projectFile)
      {
        base.VisitProjectFile(projectFile);
        myMap.AddValue(projectFile.Name, projectFile);
      }
    }
  }
}
