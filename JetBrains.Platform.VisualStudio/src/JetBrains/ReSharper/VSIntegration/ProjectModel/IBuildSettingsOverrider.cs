/*
 * Lets a component override a build's output folder and add conditional compilation constants.
 */
namespace JetBrains.ReSharper.VSIntegration.ProjectModel
{
  public interface IBuildSettingsOverrider
  {
    bool OverrideOutputFolder { get; }
    JetBrains.Util.FileSystemPath OutputFolder { get; }
    string AdditionalConditionalConstants { get; }
  }
}
