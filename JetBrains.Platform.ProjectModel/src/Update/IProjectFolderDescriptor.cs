/*
 * Describes a project folder as a name, a location and an ordered list of child descriptors, which
 * may be files, folders or nested projects. The updater matches each child to existing items by
 * location and recurses into it. The second constructor takes the name from the last path segment.
 * Both constructors copy the params array into a new list, so later additions leave the caller's
 * array untouched.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update {
  public interface IProjectFolderDescriptor : IProjectItemDescriptor {
    string Name { get; }

    /// <summary>
    /// Defines <see cref="FileSystemPath">path</see> to
    /// the directory that holds the item
    /// </summary>
    FileSystemPath Location { get; }

    IList<IProjectItemDescriptor> Items { get; }

    /// <summary>
    /// Defines whether folder should be hidden 
    /// from Solution Explorer window
    /// </summary>
    bool IsHidden { get; set; }
  }

  public class ProjectFolderDescriptor : IProjectFolderDescriptor {
    public string Name { get; private set; }

    public FileSystemPath Location { get; private set; }

    public IList<IProjectItemDescriptor> Items { get; private set; }

    public bool IsHidden { get; set; }

    public ProjectFolderDescriptor(string name, FileSystemPath location, params IProjectItemDescriptor[] items) {
      Name = name;
      Location = location;
      Items = new List<IProjectItemDescriptor>(items);
      IsHidden = false;
    }

    public ProjectFolderDescriptor(FileSystemPath location, params IProjectItemDescriptor[] items) {
      Location = location;
      Name = location.Name;
      Items = new List<IProjectItemDescriptor>(items);
      IsHidden = false;
    }
  }
}
