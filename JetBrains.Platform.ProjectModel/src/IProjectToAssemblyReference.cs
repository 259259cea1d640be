using JetBrains.ProjectModel.Model2.References;

namespace JetBrains.ProjectModel {
  /// <summary>
  /// A project's reference to an assembly, by name and hint path.
  /// </summary>
  public interface IProjectToAssemblyReference : IProjectToModuleReference, IModuleToAssemblyReference {
  }
}
