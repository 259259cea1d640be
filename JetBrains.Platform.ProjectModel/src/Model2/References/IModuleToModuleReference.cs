namespace JetBrains.ProjectModel.Model2.References
{
  /// <summary>
  /// A reference held by a module (its owner) to another module.
  /// </summary>
  public interface IModuleToModuleReference : IProjectModelElement
  {
    IModule OwnerModule { get; }
  }
}
