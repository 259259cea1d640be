namespace JetBrains.ProjectModel {
  /// <summary>
  /// An opaque handle to a project model element, kept by the solution's
  /// <see cref="ProjectModelElementPointerManager"/>, which resolves it to the live element or to its
  /// persistent id.
  /// </summary>
  public interface IProjectModelElementPointer {
  }
}
