/*
 * A project element placed in the folder tree, with location, kind, link flag, shell locks, text
 * dump and presentable path.
 */
using System.IO;
using JetBrains.Util;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.ProjectModel {
  public interface IProjectItem : IProjectElement {

    void Dump(TextWriter to);

    [CanBeNull]
    IProjectFolder ParentFolder { get; }
    FileSystemPath Location { get; }
    ProjectItemKind Kind { get; }

    string GetPresentableProjectPath();
    bool IsLinked { get; }
    IShellLocks Locks { get; }
  }
}
