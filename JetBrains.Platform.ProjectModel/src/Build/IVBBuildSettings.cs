using JetBrains.ProjectModel.Properties.Managed;

namespace JetBrains.ProjectModel.Build
{
  /// <summary>
  /// The build settings of a Visual Basic project: its Option statements' defaults.
  /// </summary>
  public interface IVBBuildSettings : IManagedProjectBuildSettings
  {
    OptionCompare OptionCompare { get; set; }
    OptionExplicit OptionExplicit { get; set; }
    OptionInfer OptionInfer { get; set; }
    OptionStrict OptionStrict { get; set; }
  }
}
