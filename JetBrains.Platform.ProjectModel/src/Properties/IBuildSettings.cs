using System.IO;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// The build settings of a project that do not depend on the configuration.
  /// </summary>
  public interface IBuildSettings
  {
    IProject Project { get; set; }
    bool UpdateFrom(IBuildSettings settings);
    void WriteBuildSettings(BinaryWriter writer);
    void ReadBuildSettings(BinaryReader reader);
  }
}
