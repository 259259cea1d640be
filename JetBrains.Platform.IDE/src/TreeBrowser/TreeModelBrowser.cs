/*
 * Declares the typed data-context keys through which tree browser panels publish their occurrence
 * navigator, view controller, view, panel actions, and current node or node lists, so that action
 * handlers can fetch them with GetData.
 */
using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.TreeModels;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  public static class TreeModelBrowser
  {
    /// <summary>
    /// The next-occurrence action reads this key both to decide whether it is enabled and to move.
    /// When no value is present, that action stays disabled.
    /// </summary>
    public static readonly DataConstant<INavigateOccurenceProvider> NAVIGATE_OCCURENCE_PROVIDER =
      new DataConstant<INavigateOccurenceProvider>("NavigateOccurenceProvider");

    public static readonly DataConstant<ITreeViewController> TREE_MODEL_DESCRIPTOR =
      new DataConstant<ITreeViewController>("ITreeViewController");

    public static readonly DataConstant<TreeModelView> TREE_MODEL_VIEW =
      new DataConstant<TreeModelView>("TreeModelView");

    /// <summary>
    /// The expand-all action is enabled only while this key resolves to a non-null value.
    /// </summary>
    public static readonly DataConstant<ITreePanelActions> TREE_ACTIONS =
      new DataConstant<ITreePanelActions>("ITreeActions");

    public static readonly DataConstant<TreeModelViewNode> TREE_MODEL_VIEW_NODE =
      new DataConstant<TreeModelViewNode>("TreeModelViewNode");

    public static readonly DataConstant<IList<TreeModelViewNode>> TREE_MODEL_VIEW_NODES =
      new DataConstant<IList<TreeModelViewNode>>("TreeModelViewNodeList");

    public static readonly DataConstant<IList<TreeModelNode>> TREE_MODEL_NODES =
      new DataConstant<IList<TreeModelNode>>("TreeModelNodeList");
  }
}
