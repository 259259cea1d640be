using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// Describes a reference of a project; the update creates the reference from it.
  /// </summary>
  public interface IProjectReferenceDescriptor {
    [CanBeNull] IProjectToModuleReference CreateProjectReference(IProject project);
  }
}
