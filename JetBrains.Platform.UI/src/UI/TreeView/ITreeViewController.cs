/*
 * Policy a tree view consults for feature switches: visibility, quick search, multi-selection,
 * collapsible roots and auto-expanding single children. It also makes per-node choices on initial
 * expansion, search matches and visibility, handles drag and drop, and supplies default nodes for
 * a model.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.TreeModels;

namespace JetBrains.UI.TreeView
{
  public interface ITreeViewController
  {
    bool VisibilitySupported { get; }
    bool QuickSearchSupported { get; }
    bool SupportMultiSelection { get; }
    bool RootNodesCollapsable { get; }
    bool ExpandNodeInitially(TreeModelNode modelNode);
    bool AutoExpandSingleChild { get; }
    bool QuickSearchMatches(TreeModelNode modelNode, string filter);
    bool VisibilityState(TreeModelNode modelNode);

    #region Drag implementation

    bool DragDropSupported { get; }

    /// <summary>
    /// Hack for ITreeViewController only
    /// </summary>
    bool GuardActions { get; }
    DragDropEffects DragStarting(IList<TreeModelViewNode> selectedNodes, IDataObject dataObject);
    DragResponse Dragging(TreeModelViewNode viewNode, DragEventArgs data);
    /// <summary>
    /// location says whether the drop goes into, before or after viewNode, or None.
    /// </summary>
    void DragDrop(TreeModelViewNode viewNode, RelativeLocation location, DragEventArgs data);

    #endregion

    IEnumerable<TreeModelNode> GetDefaultNodes(TreeModel model);
  }
}
