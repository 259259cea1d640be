namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Global is the fallback that any narrower scope such as TextEditor overrides.
  /// </summary>
  public enum ShortcutScope
  {
    /// <summary> Has the lowest priority: every scope may override shortcuts in Global.</summary>
    Global,
    TextEditor
  }
}
