using System;

namespace JetBrains.ProjectModel.Update {
  /// <summary>
  /// What a project model update does besides matching the descriptors (see
  /// <see cref="UpdateFlagsExtension"/>).
  /// </summary>
  [Flags]
  public enum UpdateFlags {
    NONE = 0,
    F_NOTIFY_CHANGE_MANGER = 1 << 0,
    F_CREATE_MISSING_ITEMS = 1 << 1,
    F_REMOVE_REDUNDAND_FILES_AND_FOLDERS = 1 << 2,
    F_REMOVE_REDUNDAND_NESTED_PROJECTS = 1 << 3,
    F_UPDATE_PROJECT_PROPERTIES = 1 << 4,
  }
}
