/*
 * Ties a highlight to a tree view node and reports whether it is still valid.
 */
using JetBrains.DataFlow;

namespace JetBrains.UI.TreeView
{
  public interface ITreeModelViewHighlighter
  {
    TreeModelViewNode ViewNode { get; }
    bool IsValid { get; }
  }
}
