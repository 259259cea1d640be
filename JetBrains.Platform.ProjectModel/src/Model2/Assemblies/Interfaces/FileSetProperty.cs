namespace JetBrains.ProjectModel.model2.Assemblies.Interfaces
{
  /// <summary>
  /// Names the property change of a project's file set (its output assembly files) in a
  /// <see cref="PropertyChangeSupport"/>.
  /// </summary>
  public class FileSetProperty
  {
  }
}
