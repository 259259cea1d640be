/*
 * Tree node selection, where SetSelection applies an add, remove, toggle or set operation between
 * a start and a finish node, and SelectionChangeBegin and SelectionChangeEnd events are offered
 * around changes.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public interface ISelectionManager
  {
    void SetSelection(INodeState start, INodeState finish, SelectionOperation operation);

    void Clear();

    bool IsSelected(INodeState node);

    IEnumerable<INodeState> SelectedNodes { get; }

    event SelectionChangedDelegate SelectionChangeBegin;
    event SelectionChangedDelegate SelectionChangeEnd;
  }
}
