namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// The build options a project reference carries.
  /// </summary>
  public interface IProjectReferenceProperties {
    bool CopyLocal { get; set; }
    bool EmbedInteropTypes { get; set; }
    string AliasList { get; set; }
    bool AutoReferenced { get; set; }
  }
}
