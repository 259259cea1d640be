namespace JetBrains.ProjectModel.Properties.Managed
{
  /// <summary>
  /// The build settings of a .NET project: output kind, assembly name, root namespace.
  /// </summary>
  public interface IManagedProjectBuildSettings : IBuildSettings
  {
    ProjectOutputType OutputType { get; }
    string AssemblyShortName { get; }
    string DefaultNamespace { get; }
    string OutputAssemblyFileName { get; }
  }
}
