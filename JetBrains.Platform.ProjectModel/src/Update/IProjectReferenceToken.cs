namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// A reference descriptor whose equality identifies the reference it creates, so an update can
  /// match existing references against it.
  /// </summary>
  public interface IProjectReferenceToken : IProjectReferenceDescriptor {
  }
}
