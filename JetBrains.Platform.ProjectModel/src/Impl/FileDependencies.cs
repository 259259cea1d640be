/*
 * Tracks "depends upon" links between project files: a dependent names a path relative to its own
 * folder, and a project file found at that path becomes its main file. Dependent-to-path and
 * path-to-dependents keep the declared path even while nothing exists there; main-to-dependents
 * and dependent-to-main keep the resolved links. SetDependsUponItemForItem writes and resolves a
 * path, OnProjectFileAdded resolves dependents waiting on the new file's location, and
 * OnProjectFileRemoved unlinks a file in every role. Link changes are reported as PROPERTIES
 * changes on the affected files.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  internal class FileDependencies : IFileDependencies
  {
    private readonly OneToSetMap<IProjectFile, IProjectFile> myMainToDependentMap = new OneToSetMap<IProjectFile, IProjectFile>();
    private readonly Dictionary<IProjectFile, IProjectFile> myDependenToMainMap = new Dictionary<IProjectFile, IProjectFile>();
    private readonly Dictionary<IProjectFile, FileSystemPath> myDependentToPathMap = new Dictionary<IProjectFile, FileSystemPath>();
    /// <summary>
    /// Reverse index used by OnProjectFileAdded to find dependents whose declared path equals a
    /// newly added file's location; one path can hold several dependents.
    /// </summary>
    private readonly OneToSetMap<FileSystemPath, IProjectFile> myPathToDependentMap = new OneToSetMap<FileSystemPath, IProjectFile>();

    public ICollection<IProjectFile> GetDependentFiles(IProjectFile projectFile)
    {
      return myMainToDependentMap[projectFile];
    }

    public IProjectFile GetMainFile(IProjectFile projectFile)
    {
      IProjectFile mainFile;
      if (myDependenToMainMap.TryGetValue(projectFile, out mainFile))
        return mainFile;
      return null;
    }

    /// <summary>
    /// FileSystemPath.Empty stands for "no declared dependency", and callers test IsEmpty rather
    /// than null.
    /// </summary>
    private FileSystemPath GetDependsUponPath(IProjectFile projectFile)
    {
      FileSystemPath path;
      if (myDependentToPathMap.TryGetValue(projectFile, out path))
        return path;
      return FileSystemPath.Empty;
    }

    [CanBeNull]
    private static IProjectFile EvaluateMainFile(IProjectFile dependentFile, FileSystemPath depondsUponPath)
    {
      if (depondsUponPath.IsEmpty)
        return null;

      var project = dependentFile.GetProject();
      if (project == null)
        return null;

      return project.FindProjectItemByLocation(depondsUponPath) as IProjectFile;
    }

    /// <summary>
    /// Raises PROPERTIES changes on the dependent and on whichever of the old and new main files
    /// are non-null, all inside one batch-change cookie; raises nothing when the solution is
    /// missing or invalid.
    /// </summary>
    private void RaiseNotification([NotNull] IProjectFile dependentFile, IProjectFile oldMainFile, IProjectFile newMainFile)
    {
      var solution = dependentFile.GetSolution();
      if (solution == null || !solution.IsValid())
        return;

      var batchChange = solution.BatchChangeManager; 
      using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
      {
        ProjectModelChange change = new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS, dependentFile, 
          dependentFile.ParentFolder, ProjectModelChangeType.PROPERTIES, dependentFile.Location, dependentFile.GetPersistentID());
        ProjectModelChangeUtil.OnChange(batchChange, change);
        
        if (oldMainFile != null)
        {
          var oldChange = new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS, oldMainFile, oldMainFile.ParentFolder, 
            ProjectModelChangeType.PROPERTIES, oldMainFile.Location, oldMainFile.GetPersistentID());
          ProjectModelChangeUtil.OnChange(batchChange, oldChange);
        }

        if (newMainFile != null)
        {
          var newChange = new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS, newMainFile, newMainFile.ParentFolder, 
            ProjectModelChangeType.PROPERTIES, newMainFile.Location, newMainFile.GetPersistentID());
          ProjectModelChangeUtil.OnChange(batchChange, newChange);
        }
      }
    }

    public void SetDependsUponItemForItem(IProjectFile dependentFile, string newValue, bool raiseNotification)
    {
      var oldPath = GetDependsUponPath(dependentFile);
      // Example: a dependent in folder /p with newValue "A.cs" yields /p/A.cs, while a null or
      // empty newValue clears the dependency.
      var newPath = string.IsNullOrEmpty(newValue)
                      ? FileSystemPath.Empty
                      : dependentFile.Location.Directory.Combine(newValue);
      // An unchanged path returns before any map or notification work.
      if (oldPath == newPath)
        return;

      using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingWriteLock())
      {
        // Both path maps are updated together under the shell write lock, so the forward and
        // reverse entries stay in step.
        if (myDependentToPathMap.ContainsKey(dependentFile))
        {
          myDependentToPathMap.Remove(dependentFile);
          myPathToDependentMap.Remove(oldPath, dependentFile);
        }

        if (!newPath.IsEmpty)
        {
          myDependentToPathMap.Add(dependentFile, newPath);
          myPathToDependentMap.Add(newPath, dependentFile);
        }
      }

      // The main-file link follows the new path either way; only the notification is optional.
      var mainFile = EvaluateMainFile(dependentFile, newPath);
      var oldMainFile = SetMapping(mainFile, dependentFile);
      if (raiseNotification)
      {
        RaiseNotification(dependentFile, oldMainFile, mainFile);
      }
    }

    public void CheckValidity()
    {
      foreach (var pair in myDependenToMainMap)
      {
        _ = pair.Key;
        _ = pair.Value;
      }

      foreach (var pair in myMainToDependentMap)
      {
        _ = pair.Key;
        foreach (var dependentFile in pair.Value)
        {
        }
      }
    }

    /// <summary>
    /// Moves the dependent from its previous main file to mainFile in both link maps and returns
    /// the previous one (null if none). This lets callers notify both sides; a null mainFile just
    /// drops the link.
    /// </summary>
    private IProjectFile SetMapping([CanBeNull] IProjectFile mainFile, [NotNull] IProjectFile dependentFile)
    {
      var oldMainFile = GetMainFile(dependentFile);
      if (oldMainFile != null)
      {
        myMainToDependentMap.Remove(oldMainFile, dependentFile);
        myDependenToMainMap.Remove(dependentFile);
      }

      if (mainFile != null)
      {
        myMainToDependentMap.Add(mainFile, dependentFile);
        myDependenToMainMap.Add(dependentFile, mainFile);
      }

      return oldMainFile;
    }

    public void OnProjectFileAdded(IProjectFile projectFile)
    {
      var path = projectFile.Location;
      // Only dependents whose declared path equals this file's exact location are re-resolved and
      // notified.
      var set = myPathToDependentMap[path];
      if (set.Any())
      {
        foreach (var dependentFile in set)
        {
          var mainFile = EvaluateMainFile(dependentFile, path);
          var oldMainFile = SetMapping(mainFile, dependentFile);
          RaiseNotification(dependentFile, oldMainFile, mainFile);
        }
      }
    }

    public void OnProjectFileRemoved(IProjectFile projectFile)
    {
      // Removal covers three roles: the file as a dependent with a declared path, as a dependent
      // linked to a main file, and as a main file with dependents.
      var path = GetDependsUponPath(projectFile);
      if (!path.IsEmpty)
      {
        myDependentToPathMap.Remove(projectFile);
        myPathToDependentMap.Remove(path, projectFile);
      }

      var mainFile = GetMainFile(projectFile);
      if (mainFile != null)
      {
        myMainToDependentMap.Remove(mainFile, projectFile);
        myDependenToMainMap.Remove(projectFile);
        // The former main file is notified only while it is still valid.
        if (mainFile.IsValid())
        {
          var solution = mainFile.GetSolution();
          using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
          {
            ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS,
              mainFile, mainFile.ParentFolder, ProjectModelChangeType.PROPERTIES, mainFile.Location, mainFile.GetPersistentID()));
          }
        }
      }

      var dependentFiles = GetDependentFiles(projectFile);
      if (dependentFiles.Any())
      {
        // Each dependent loses its link but keeps its declared path, so adding a file at that
        // location again relinks it through OnProjectFileAdded.
        foreach (var dependentFile in dependentFiles)
        {
          myDependenToMainMap.Remove(dependentFile);
          if (dependentFile.IsValid())
          {
            var solution = dependentFile.GetSolution();
            using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
            {
              ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS,
                dependentFile, dependentFile.ParentFolder, ProjectModelChangeType.PROPERTIES, dependentFile.Location, dependentFile.GetPersistentID()));
            }
          }
        }

        // The main file's whole dependent set is dropped in one step after the loop rather than
        // entry by entry.
        myMainToDependentMap.RemoveKey(projectFile);
      }
    }
  }
}
