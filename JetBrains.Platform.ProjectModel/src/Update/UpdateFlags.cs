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
    /// <summary>Errors of the model met during the update are to be handled (reported), not thrown.</summary>
    F_HANDLE_MODEL_ERRORS = 1 << 5,
    /// <summary>The project's references are to be read again even when nothing seems changed.</summary>
    F_FORCE_REFERENCE_UPDATE = 1 << 6,

    // The IDE integration's names of the same requests.
    DEFAULT = NONE,
    FORCE_CHANGE_MANAGER_NOTIFICATION = F_NOTIFY_CHANGE_MANGER,
    REFRESH_BUILD_SETTINGS_AFTER_CFG_MODIFIED = F_UPDATE_PROJECT_PROPERTIES,
    UPDATE_ANYWAY = F_CREATE_MISSING_ITEMS | F_REMOVE_REDUNDAND_FILES_AND_FOLDERS | F_REMOVE_REDUNDAND_NESTED_PROJECTS,
    HANDLE_MODEL_ERRORS = F_HANDLE_MODEL_ERRORS,
    FORCE_REFERENCE_UPDATE = F_FORCE_REFERENCE_UPDATE,
  }
}
