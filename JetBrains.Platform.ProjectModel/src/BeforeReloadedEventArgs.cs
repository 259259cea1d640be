/*
 * Event data raised before a project file is reloaded. Handlers see whether the file conflicts
 * with its persistent version, may cancel the reload, and may attach a task executor. Cancelling
 * is one-way: nothing resets myIsCanceled.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;

namespace JetBrains.ProjectModel
{
  public class BeforeReloadedEventArgs :EventArgs
  {
    private readonly IProjectFile myProjectFile;
    private readonly bool myIsConflict;
    private bool myIsCanceled;
    /// <summary>
    /// Stays null unless a handler assigns one.
    /// </summary>
    [CanBeNull] private ITaskExecutor myTaskExecutor;

    public BeforeReloadedEventArgs(IProjectFile projectFile, bool isConflict)
    {
      myProjectFile = projectFile;
      myIsConflict = isConflict;
    }

    [CanBeNull]
    public ITaskExecutor TaskExecutor
    {
      get { return myTaskExecutor; }
      set { myTaskExecutor = value; }
    }

    public IProjectFile ProjectFile
    {
      get { return myProjectFile; }
    }

    public
      bool IsConflictWithPersistentVersion
    {
      get { return myIsConflict; }
    }

    public void Cancel()
    {
      myIsCanceled = true;
    }

    public
      bool IsCanceled
    {
      get { return myIsCanceled; }
    }
  }
}
