
namespace JetBrains.TextControl
{
  /// <summary>
  /// Kind of space shown where there is no document character.
  /// </summary>
  public enum VirtualSpaceType
  {
    // Tab stop
    TAB,
    /// <summary>
    /// Space at the end of a real row.
    /// </summary>
    EOL,
    // Beyond end of real row
    BEYOND_EOL,
    /// <summary>
    /// The kind is not known (e.g. the row model cannot tell what lies at the column).
    /// </summary>
    None
  }
}
