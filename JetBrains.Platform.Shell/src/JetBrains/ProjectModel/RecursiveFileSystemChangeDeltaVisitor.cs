// ReSharper disable once CheckNamespace
namespace JetBrains.ProjectModel
{
  /// <summary>
  /// Basic implementation of <see cref="IFileSystemChangeDeltaVisitor"/> that visits all sub deltas recursively.
  /// </summary>
  public class RecursiveFileSystemChangeDeltaVisitor : IFileSystemChangeDeltaVisitor
  {
    /// <summary>
    /// Visits children depth-first. Overrides that want to keep the recursion must call the base
    /// method.
    /// </summary>
    public virtual void Visit(FileSystemChangeDelta delta)
    {
      foreach (var childDelta in delta.GetChildren())
        childDelta.Accept(this);
    }
  }
}
