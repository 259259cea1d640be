using JetBrains.DocumentModel;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;

namespace JetBrains.TextControl
{
  /// <summary>
  /// Tells whether a visual column stands for a real document character or for padding drawn from a
  /// TAB.
  /// </summary>
  public enum ColumnType
  {
    /// <summary>
    /// Column is a normal document character column, i.e. there is a document character at the respective document offset
    /// </summary>
    DOCUMENT_CHAR,
    /// <summary>
    /// Column is a virtual space column, i.e. there is TAB virtual space at the respective document offset
    /// </summary>
    VIRTUAL_SPACE
  }
}
