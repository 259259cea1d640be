/*
 * View state of one tree node, covering its provider, level, parent and index, expansion, source
 * model object, and both its full and its filtered children.
 */
using System.Collections.Generic;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public interface INodeState
  {
    ITreeNodeStateProvider Provider { get; }
    int Level { get; }
    bool HasChildren { get; }
    bool IsExpanded { get; }
    INodeState Parent { get; }
    int Index { get; }
    object SourceObject { get; }
    IEnumerable<INodeState> Children { get; }
    IEnumerable<INodeState> FilteredChildren { get; }
  }
}
