/*
 * Describes a project folder that finds children by location or name, lists them, writes itself to
 * a binary writer and exposes a path that may be null. A second, internal interface lets child
 * items report their removal, and moves with their old name, back to the folder.
 */
using System.Collections.Generic;
using System.IO;
using JetBrains.Util;
using System;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.ProjectModel {
  public interface IProjectFolder : IProjectItem {
    [CanBeNull]
    [Obsolete("Use the method if and only if you're 100% sure there's only one project item expected. Use ProjectFolderEx.FindProjectItemsByLocation otherwise.")]
    IProjectItem FindProjectItemByLocation([NotNull] FileSystemPath location);

    [CanBeNull]
    IProjectItem GetSubItem(string name);

    /// <summary>
    /// Unlike GetSubItem, returns a list that is marked not null and may hold several items sharing
    /// a name.
    /// </summary>
    [NotNull]
    IList<IProjectItem> GetSubItems(string name);

    IList<IProjectItem> GetSubItems();

    bool WriteProjectFolder(BinaryWriter writer, ProjectSerializationIndex index, FileSystemPath baseLocation);

    [CanBeNull]
    ProjectFolderPath Path { get; }
  }

  internal interface IProjectFolderActions {
    void RemoveSubItem(ProjectItemBase child);

    void OnSubItemMoved(IProjectItem subItem, string oldName);
  }
}
