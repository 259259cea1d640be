/*
 * Keeps a readonly property in step with the solution's file path. The property is refreshed under
 * a read lock at construction and after each change notification.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel
{
  [SolutionInstanceComponent]
  public class SolutionFileLocationLive
  {
    [NotNull] public readonly IProperty<FileSystemPath> SolutionFileLocation;

    public SolutionFileLocationLive(Lifetime lifetime, ChangeManager changemanager, ISolution solution, IShellLocks locks)
    {
      // Only code holding this token can set the property, so other code can read it but not write
      // it.
      var reatoken = new StandardPreconditions.ReadonlyToken("Updated from Solution");
      SolutionFileLocation = new Property<FileSystemPath>(lifetime, "SolutionFileLocation").EnsureReadonly(reatoken);

      var FUpdatePath = new System.Action(() =>
        locks.ExecuteWithReadLock(() =>
          SolutionFileLocation.SetValue(solution.SolutionFilePath, reatoken)
          ));

      // The immediate call seeds the value, because otherwise the property stays unset until the
      // first change arrives.
      changemanager.Changed2.Advise(lifetime, _ => FUpdatePath()); FUpdatePath();
    }
  }
}
