using JetBrains.ProjectModel.Properties.Managed;

namespace JetBrains.ProjectModel.Properties.VB
{
  /// <summary>
  /// The active configuration of a Visual Basic project.
  /// </summary>
  public interface IVBProjectConfiguration : IManagedProjectConfiguration
  {
    DebugType DebugType { get; set; }
    bool DefineDebug { get; set; }
    bool DefineTrace { get; set; }
    string WarningsAsErrors { get; set; }
    string Platform { get; set; }
  }
}
