namespace JetBrains.VsIntegration.DevEleven.ProjectModel
{
  /// <summary>
  /// The groups of implicit references the IDE's JavaScript language service knows (by the names in its registry
  /// value: "Implicit (Windows)", "Implicit (Web)", "Dedicated Worker"); <see cref="Unknown"/> for any other name.
  /// </summary>
  public enum ReferenceGroupName
  {
    Unknown,
    ImplicitWindows,
    ImplicitWeb,
    DedicatedWorker
  }
}
