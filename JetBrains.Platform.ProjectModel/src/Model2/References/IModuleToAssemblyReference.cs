using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Model2.References
{
  /// <summary>
  /// A module reference whose target is an assembly, named and optionally located by a hint path.
  /// </summary>
  public interface IModuleToAssemblyReference : IModuleToModuleReference
  {
    [NotNull] AssemblyReferenceTarget ReferenceTarget { get; }
  }
}
