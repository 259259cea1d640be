using System;

namespace JetBrains.ProjectModel {
  /// <summary>
  /// What happened to a project model element in a change; a merged change holds the union of the
  /// flags.
  /// </summary>
  [Flags]
  public enum ProjectModelChangeType {
    NONE = 0,
    ADDED = 1 << 0,
    REMOVED = 1 << 1,
    MOVED_IN = 1 << 2,
    MOVED_OUT = 1 << 3,
    PROPERTIES = 1 << 4,
    SUBTREE = 1 << 5,
    EXTERNAL_CHANGE = 1 << 6,
    REFERENCE_TARGET = 1 << 7,
    CHANGED = 1 << 8,
    DOES_EXIST = 1 << 9,
    ITEMSTATUSCHANGED = 1 << 10,
    PROJECT_MODEL_CACHES_READY = 1 << 11,
    PROJECT_STRUCTURE_AND_COMPONENTS_READY = 1 << 12,
    UNKNOWN = 1 << 13,
  }
}
