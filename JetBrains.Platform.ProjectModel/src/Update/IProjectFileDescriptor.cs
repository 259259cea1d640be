/*
 * Describes one file in a project or folder by its path, with optional properties; when Properties
 * is null, the updater leaves the file's properties unchanged.
 */
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update {
  public interface IProjectFileDescriptor : IProjectItemDescriptor {
    FileSystemPath Location { get; }
    IProjectFilePropertiesDescriptor Properties { get; set; }
  }

  public class ProjectFileDescriptor : IProjectFileDescriptor {
    public FileSystemPath Location { get; private set; }

    public IProjectFilePropertiesDescriptor Properties { get; set; }

    public bool IsHidden { get; set; }

    public ProjectFileDescriptor(FileSystemPath location, IProjectFilePropertiesDescriptor properties = null) {
      Location = location;
      Properties = properties;
    }
  }
}
