using JetBrains.Util;

namespace JetBrains.ProjectModel.Properties.Managed
{
  /// <summary>
  /// The active configuration of a .NET project: compiler switches and output paths.
  /// </summary>
  public interface IManagedProjectConfiguration : IProjectConfiguration
  {
    string ConditionalCompilationConstants { get; set; }
    bool TreatWarningsAsErrors { get; set; }
    string XmlDocumentationFile { get; set; }
    bool RegisterForCOMInterop { get; set; }
    string SuppressWarnings { get; set; }
    bool Optimize { get; set; }
    int WarningLevel { get; set; }
    bool GenerateSerializationAssemblies { get; set; }
    FileSystemPath OutputAssemblyFilePath { get; set; }
    void SetOutputDirectory(string relativePath);
  }
}
