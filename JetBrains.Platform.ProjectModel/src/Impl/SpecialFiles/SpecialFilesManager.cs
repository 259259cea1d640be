/*
 * Keeps reference-counted special files in the solution's own project. CreateSpecialFile finds or
 * creates a hidden file at a path and raises a count stored on the file under ourKey.
 * ReleaseSpecialFile lowers that count and removes the file at zero, unless ourSecondKey marks
 * that the file existed before it was first requested. Lookups run under the read lock and model
 * changes under the write lock.
 */
using System.Linq;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Util;

using JetBrains.ProjectModel.Transaction;

namespace JetBrains.ProjectModel.impl.SpecialFiles
{
  [SolutionInstanceComponent]
  public class SpecialFilesManager
  {
    private readonly ISolution mySolution;
    private readonly JetBrains.Application.IShellLocks myLocks;
    public SpecialFilesManager(ISolution solution, JetBrains.Application.IShellLocks locks)
    {
      mySolution = solution;
      myLocks = locks;
    }

    public IProjectFile GetSpecialFile(JetBrains.Util.FileSystemPath path)
    {
      using (this.myLocks.UsingReadLock())
        return mySolution.SolutionProject.FindProjectItemByLocation(path) as IProjectFile;
    }

    /// <summary>
    /// The count is stored as a boxed int; null means the item is not special.
    /// </summary>
    private static readonly JetBrains.Util.Key<object> ourKey = new JetBrains.Util.Key<object>("Key");
    /// <summary>
    /// Set to the sentinel for files that existed before their first request, so the last release
    /// leaves them in place.
    /// </summary>
    private static readonly JetBrains.Util.Key<object> ourSecondKey = new JetBrains.Util.Key<object>("SecondKey");
    private static readonly object ourRemovalSentinel = new object();
    public bool IsSpecialFile(IProjectItem projectItem)
    {
      return projectItem.GetData(ourKey) != null;
    }

    [CanBeNull]
    public IProjectFile FindSpecialFile(FileSystemPath path)
    {
      return mySolution.FindProjectItemsByLocation(path).OfType<IProjectFile>().FirstOrDefault(IsSpecialFile);
    }

    public void MoveSpecialFile(IProjectFile projectFile, IProjectFolder newParentFolder)
    {
      using (myLocks.UsingWriteLock())
      {
        ((ProjectItemBase)projectFile).DoMove(newParentFolder);
        // Clearing the count makes IsSpecialFile false for the moved file.
        projectFile.PutData(ourKey, null);
      }
    }

    public IProjectFile CreateSpecialFile(FileSystemPath path)
    {
      // An invalid solution gives null without touching the model.
      if (!mySolution.IsValid())
        return null;

      int index;
      IProjectFile projectFile;
      using (myLocks.UsingReadLock())
      {
        projectFile = mySolution.SolutionProject.FindProjectItemByLocation(path) as IProjectFile;
        if (projectFile == null)
        {
          using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
          {
            using (myLocks.UsingWriteLock())
            {
              projectFile = ((ProjectImpl)mySolution.SolutionProject).DoCreateFile(path);
              projectFile.GetProperties().IsHidden = true;
            }
          }

          index = 0;
        }
        else
        {
          var data = projectFile.GetData(ourKey);
          if (data == null)
          {
            index = 0;
            projectFile.PutData(ourSecondKey, ourRemovalSentinel);
          }
          else
          {
            index = (int)data;
          }
        }

        // Example: a new file, or a previously plain one, gets count 1; a second request for the
        // same path raises it to 2.
        projectFile.PutData(ourKey, ++index);
      }

      return projectFile;
    }

    public void ReleaseSpecialFile(FileSystemPath path)
    {
      using (this.myLocks.UsingReadLock())
      {
        var projectFile = mySolution.SolutionProject.FindProjectItemByLocation(path) as IProjectFile;
        ReleaseSpecialFile(projectFile);
      }
    }

    public void ReleaseSpecialFile(IProjectFile item)
    {
      // Needs a count set by CreateSpecialFile, because unboxing a missing one fails. Example: a
      // count of 2 becomes 1 and is stored; a count of 1 reaches 0 and the file is removed unless
      // it is flagged.
      var count = (int)item.GetData(ourKey);
      if (--count == 0)
      {
        Logger.LogMessage(LoggingLevel.VERBOSE, "Removing missed file {0}", ((IProjectItem)item).Location);
        if (item.GetData(ourSecondKey) != ourRemovalSentinel)
        {
          using (myLocks.UsingWriteLock())
          {
            ((ProjectItemBase)item).DoRemove();
          }
        }
      }
      else
        item.PutData(ourKey, count);
    }

    public bool IsNonProjectItem(IProjectItem projectFile)
    {
      using (this.myLocks.UsingReadLock())
      {
        // True when the item belongs to the solution's own project rather than to a regular one.
        return projectFile.GetProject() == projectFile.GetSolution().SolutionProject;
      }
    }
  }
}
