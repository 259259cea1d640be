namespace JetBrains.VsIntegration.WindowManagement
{
  using JetBrains.Annotations;

  /// <summary>
  /// The resource ids of the tool windows' frame icons in the package assembly. The package assembly's emitter writes the
  /// implementation (see VsPackageEmitToolWindowIcons), a package service that knows each tool window by its
  /// ProductNeutralId.
  /// </summary>
  public interface IVsToolWindowIconResourceIds
  {
    /// <summary>
    /// The resource id of the frame icon of the tool window with that ProductNeutralId, null if it has none.
    /// </summary>
    int? TryGetIconResourceId([NotNull] string ProductNeutralId);
  }
}
