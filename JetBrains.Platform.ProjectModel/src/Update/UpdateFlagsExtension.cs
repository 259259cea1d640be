/*
 * Extension predicates over UpdateFlags that are true only when every tested bit is set, letting
 * callers ask named questions instead of masking by hand.
 */
using System;

namespace JetBrains.ProjectModel.Update {
  public static class UpdateFlagsExtension {
    public static Boolean NotifyChangeManager(this UpdateFlags flags) {
      return (flags & UpdateFlags.F_NOTIFY_CHANGE_MANGER) == UpdateFlags.F_NOTIFY_CHANGE_MANGER;
    }

    public static Boolean SynchronizeFilesAndFolders(this UpdateFlags flags) {
      // Needs both bits; with only F_CREATE_MISSING_ITEMS set, the masked value lacks the removal
      // bit, differs from the pair, and the result is false.
      return (flags & (UpdateFlags.F_CREATE_MISSING_ITEMS | UpdateFlags.F_REMOVE_REDUNDAND_FILES_AND_FOLDERS)) ==
             (UpdateFlags.F_CREATE_MISSING_ITEMS | UpdateFlags.F_REMOVE_REDUNDAND_FILES_AND_FOLDERS);
    }

    public static Boolean SynchronizeNestedProjects(this UpdateFlags flags) {
      // Same pattern as above, pairing creation with removal of nested projects instead of files
      // and folders.
      return (flags & (UpdateFlags.F_CREATE_MISSING_ITEMS | UpdateFlags.F_REMOVE_REDUNDAND_NESTED_PROJECTS)) ==
             (UpdateFlags.F_CREATE_MISSING_ITEMS | UpdateFlags.F_REMOVE_REDUNDAND_NESTED_PROJECTS);
    }

    public static Boolean CreateMissingItems(this UpdateFlags flags) {
      return (flags & UpdateFlags.F_CREATE_MISSING_ITEMS) == UpdateFlags.F_CREATE_MISSING_ITEMS;
    }

    public static Boolean UpdateProjectProperties(this UpdateFlags flags) {
      return (flags & UpdateFlags.F_UPDATE_PROJECT_PROPERTIES) == UpdateFlags.F_UPDATE_PROJECT_PROPERTIES;
    }
  }
}
