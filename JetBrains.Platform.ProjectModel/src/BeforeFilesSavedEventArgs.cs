/*
 * Event data for saving a batch of files: handlers mark for each file whether it should be saved,
 * and may cancel the whole batch.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  public class BeforeFilesSavedEventArgs : EventArgs
  {
    [NotNull] private readonly IProjectFile[] myFilesToSave;
    [NotNull] private readonly bool[] myDoSave;
    private bool myIsCanceled;

    public BeforeFilesSavedEventArgs([NotNull] IProjectFile[] filesToSave)
    {
      myFilesToSave = filesToSave;
      // One flag per file, matched to myFilesToSave by index; all start false, so no file is
      // marked for saving until a handler sets it.
      myDoSave = new bool[myFilesToSave.Length];
    }

    public
      IProjectFile[] GetFilesToSave()
    {
      return myFilesToSave;
    }

    public void SetNeedSave([NotNull] IProjectFile file, bool value)
    {
      // The file must be one of those passed in, or IndexOf returns -1 and indexing myDoSave
      // throws.
      int index = Array.IndexOf(myFilesToSave, file);
      myDoSave[index] = value;
    }

    public bool NeedSave([NotNull] IProjectFile file)
    {
      int index = Array.IndexOf(myFilesToSave, file);
      return myDoSave[index];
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
