/*
 * Edits the project model: adds files and folders, renames, moves, copies and removes items, and
 * adds or removes module and assembly references. Six of the nine item edits have a Can
 * counterpart that returns false with a reason in its out parameter, letting callers test an edit
 * before performing it.
 */
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel {
  public interface IProjectModelEditor {
    [NotNull]
    IProjectFile AddFile([NotNull] IProjectFolder parentFolder, [NotNull] FileSystemPath location);
    bool CanAddFile([NotNull] IProjectFolder parentFolder, [NotNull] FileSystemPath location, out string reason);


    /// <summary>
    /// The folder path may be null, unlike the file location in AddFile.
    /// </summary>
    IProjectFolder AddFolder([NotNull] IProjectFolder parentFolder, [NotNull] string name, [CanBeNull] FileSystemPath folderPath = null);
    bool CanAddFolder([NotNull] IProjectFolder parentFolder, [NotNull] string name, [CanBeNull] FileSystemPath folderPath, out string reason);

    void Rename([NotNull] IProjectItem projectItem, [NotNull] string newName);
    bool CanRename([NotNull] IProjectItem projectItem, [NotNull] string newName, out string reason);

    /// <summary>
    /// The new parent may be null here and in Copy, unlike the parent folder for AddFile and
    /// AddFolder.
    /// </summary>
    void Move([NotNull] IProjectItem projectItem, [CanBeNull] IProjectFolder newParentItem);
    bool CanMove([NotNull] IProjectItem projectItem, [CanBeNull] IProjectFolder newParentItem, out string reason);

    IProjectItem Copy([NotNull] IProjectItem projectItem, [CanBeNull] IProjectFolder newParentItem);
    bool CanCopy([NotNull] IProjectItem projectItem, [CanBeNull] IProjectFolder newParentItem, out string reason);

    void Remove([NotNull] IProjectItem projectItem);
    bool CanRemove([NotNull] IProjectItem projectItem, out string reason);

    /// <summary>
    /// The reference edits have no Can counterpart, so no check is offered before calling them.
    /// </summary>
    IProjectToModuleReference AddModuleReference([NotNull] IProject project, IModule referenceToAdd);
    IProjectToAssemblyReference AddAssemblyReference([NotNull] IProject project, FileSystemPath fullPathToReferencedLibrary);
     
    void RemoveModuleReference(IProjectToModuleReference referenceToRemove);
  }
}
