/*
 * Describes a project that should exist in the project model. A descriptor carries the project's
 * guid, its properties, an optional parent pointer, a name, a folder location, a project file path
 * and a list of child item descriptors. ProjectDescriptor can only be built through its three
 * factory methods, and each one fills name, location and file path differently. Callers pick the
 * factory that matches what they know about the project. The updater matches these values against
 * existing projects and walks Items to create or synchronize the project's contents.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// Adds project identity and setup data to the folder shape, so a project can also appear as a
  /// nested item inside another folder descriptor.
  /// </summary>
  public interface IProjectDescriptor : IProjectFolderDescriptor {
    Guid Guid { get; }

    FileSystemPath ProjectFilePath { get; }

    /// <summary>
    /// A null pointer means no parent, and the updater then attaches the project at the top level
    /// of the solution.
    /// </summary>
    IProjectPointer ParentProjectPointer { get; set; }

    IProjectProperties ProjectProperties { get; }
  }

  public class ProjectDescriptor : IProjectDescriptor {
    public string Name { get; private set; }

    public FileSystemPath ProjectFilePath { get; private set; }

    public FileSystemPath Location { get; private set; }

    public Guid Guid { get; private set; }

    public IProjectPointer ParentProjectPointer { get; set; }

    public IProjectProperties ProjectProperties { get; private set; }

    public bool IsHidden { get; set; }

    public IList<IProjectItemDescriptor> Items { get; private set; }

    /// <summary>
    /// Name-only form: Location and ProjectFilePath both stay empty, and the updater reads an empty
    /// location as the solution file's directory when it matches or relocates the project.
    /// </summary>
    private ProjectDescriptor(Guid guid, [NotNull] IProjectProperties projectProperties, IProjectPointer parentProjectPointer, string projectName) {
      // Only the properties are checked, because the updater reads ProjectKind from them before
      // anything else.
      if (projectProperties == null) throw new ArgumentNullException("projectProperties");
      Guid = guid;
      ParentProjectPointer = parentProjectPointer;
      ProjectProperties = projectProperties;
      Items = new List<IProjectItemDescriptor>();
      IsHidden = false;
      Name = projectName;
      Location = FileSystemPath.Empty;
      ProjectFilePath = FileSystemPath.Empty;
    }

    /// <summary>
    /// Folder form: Name is the last segment of the folder path, so a folder ending in Lib gives
    /// the name Lib, and no project file path is recorded.
    /// </summary>
    private ProjectDescriptor(Guid guid, [NotNull] IProjectProperties projectProperties, IProjectPointer parentProjectPointer, [NotNull] FileSystemPath projectLocation) {
      if (projectProperties == null) throw new ArgumentNullException("projectProperties");
      Guid = guid;
      ParentProjectPointer = parentProjectPointer;
      ProjectProperties = projectProperties;
      Items = new List<IProjectItemDescriptor>();
      IsHidden = false;
      Name = projectLocation.Name;
      Location = projectLocation;
      ProjectFilePath = FileSystemPath.Empty;
    }

    /// <summary>
    /// File form: for a project file src/App/App.csproj, Name becomes App, Location becomes src/App
    /// and ProjectFilePath is the full file path.
    /// </summary>
    private ProjectDescriptor(Guid guid, [NotNull] IProjectProperties projectProperties, IProjectPointer parentProjectPointer, [NotNull] IProjectFileDescriptor projectFileDescriptor) {
      if (projectProperties == null) throw new ArgumentNullException("projectProperties");
      Guid = guid;
      ParentProjectPointer = parentProjectPointer;
      ProjectProperties = projectProperties;
      IsHidden = false;
      Name = projectFileDescriptor.Location.NameWithoutExtension;
      Location = projectFileDescriptor.Location.Directory;
      ProjectFilePath = projectFileDescriptor.Location;
      // The file descriptor is the only initial item. When the updater walks Items, it sees a file
      // whose location equals ProjectFilePath and creates it as the project's own file.
      Items = new List<IProjectItemDescriptor>(1) {projectFileDescriptor};
    }

    public static ProjectDescriptor CreateByProjectFile(Guid guid, [NotNull] IProjectProperties projectProperties, IProjectPointer parentProjectPointer, [NotNull] IProjectFileDescriptor projectFileDescriptor) {
      return new ProjectDescriptor(guid, projectProperties, parentProjectPointer, projectFileDescriptor);
    }

    public static ProjectDescriptor CreateByProjectLocation(Guid guid, [NotNull] IProjectProperties projectProperties, IProjectPointer parentProjectPointer, [NotNull] FileSystemPath projectFolder) {
      return new ProjectDescriptor(guid, projectProperties, parentProjectPointer, projectFolder);
    }

    public static ProjectDescriptor CreateByProjectName(Guid guid, [NotNull] IProjectProperties projectProperties, IProjectPointer parentProjectPointer, string projectName) {
      return new ProjectDescriptor(guid, projectProperties, parentProjectPointer, projectName);
    }
  }
}
