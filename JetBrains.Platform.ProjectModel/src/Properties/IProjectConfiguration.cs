using System.IO;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// The active build configuration of a project: its name and output directory.
  /// </summary>
  public interface IProjectConfiguration : IUserDataHolder
  {
    string Name { get; set; }
    FileSystemPath OutputDirectory { get; }
    FileSystemPath GetOutputDirectory(FileSystemPath projectLocation);
    IProject Project { get; set; }

    void WriteConfiguration(BinaryWriter writer);
    void ReadConfiguration(BinaryReader reader);
    bool UpdateFrom(IProjectConfiguration configuration);
  }
}
