using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.Util.Concurrency;

namespace JetBrains.DocumentManagers
{
  /// <summary>
  /// One lock per project file, held while a document of the file is made or switched between its
  /// stores, so that operations on the same file do not interleave. The thread that holds it may
  /// enter it again.
  /// </summary>
  [SolutionComponent]
  public class DocumentOperationsOnProjectFilesSynchronization
  {
    private readonly Dictionary<IProjectFile, SpinWaitLockRef> mySyncObjects = new Dictionary<IProjectFile, SpinWaitLockRef>();

    [NotNull]
    public SpinWaitLockRef GetProjectFileSyncObject([NotNull] IProjectFile projectFile)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      lock (mySyncObjects)
      {
        SpinWaitLockRef syncObject;
        if (!mySyncObjects.TryGetValue(projectFile, out syncObject))
          mySyncObjects.Add(projectFile, syncObject = new SpinWaitLockRef());
        return syncObject;
      }
    }
  }
}
