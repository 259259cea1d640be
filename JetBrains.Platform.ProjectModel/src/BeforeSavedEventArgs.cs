/*
 * Event data raised before one project file is saved; handlers see whether it differs from the
 * persistent file and may cancel, after which IsCanceled stays true.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  public class BeforeSavedEventArgs : EventArgs
  {
    private readonly IProjectFile myProjectFile;
    private readonly bool myDiffersWithPersistentFile;
    private bool myIsCanceled;

    public BeforeSavedEventArgs(IProjectFile projectFile, bool differWithPersistentFile)
    {
      myProjectFile = projectFile;
      myDiffersWithPersistentFile = differWithPersistentFile;
    }

    public IProjectFile ProjectFile
    {
      get { return myProjectFile; }
    }

    public
      bool IsConflictWithPersistentVersion
    {
      // Returns the constructor's differWithPersistentFile flag under the conflict name.
      get { return myDiffersWithPersistentFile; }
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
