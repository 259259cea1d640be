using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// Finds a project of the loaded solution, or null when it is not there (yet).
  /// </summary>
  public interface IProjectPointer {
    [CanBeNull] IProject ResolveProject();
  }
}
