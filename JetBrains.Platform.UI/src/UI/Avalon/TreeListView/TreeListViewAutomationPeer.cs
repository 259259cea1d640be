/*
 * Exposes a TreeListView to UI Automation as a Tree control that supports the Selection pattern.
 * Children are built from the tree's flattened node list, keeping only level-0 nodes and wrapping
 * each one in a TreeListViewItemAutomationPeer. Selection is reported the same way from
 * SelectedNodes, with a new item peer for each node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class TreeListViewAutomationPeer : FrameworkElementAutomationPeer, ISelectionProvider
  {
    public TreeListViewAutomationPeer(TreeListView owner) : base(owner)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
      return AutomationControlType.Tree;
    }

    protected override string GetClassNameCore()
    {
      return "TreeListView";
    }

    protected override string GetNameCore()
    {
      var treeListView = (TreeListView) Owner;
      return treeListView.Name ?? base.GetNameCore();
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
      if (patternInterface == PatternInterface.Selection)
        return this;

      return base.GetPattern(patternInterface);
    }

    /// <summary>
    /// Peers are built anew on every call from the current flattened tree, so no peer state is kept
    /// between calls.
    /// </summary>
    protected override List<AutomationPeer> GetChildrenCore()
    {
      var treeListView = (TreeListView) Owner;
      return treeListView.FlattenedTree
        .Where(x => x.Level == 0)
        .Select(nodeState => new TreeListViewItemAutomationPeer(nodeState, treeListView))
        .Cast<AutomationPeer>()
        .ToList();
    }

    IRawElementProviderSimple[] ISelectionProvider.GetSelection()
    {
      var providers = new List<IRawElementProviderSimple>();
      var treeListView = (TreeListView) Owner;
      // ToArray takes a snapshot of the selection before any peers are built.
      var nodes = treeListView.SelectedNodes.ToArray();
      if (nodes.Length == 0)
        return new IRawElementProviderSimple[0];
      // Nodes whose peer yields no provider are dropped, so the result can be shorter than the
      // selection.
      providers.AddRange(
        nodes
          .Select(x => ProviderFromPeer(new TreeListViewItemAutomationPeer(x, treeListView))) 
          .Where(x => x != null));
      return providers.ToArray();
    }

    /// <summary>
    /// Tells automation clients that at most one item can be selected and that an empty selection
    /// is allowed.
    /// </summary>
    bool ISelectionProvider.CanSelectMultiple
    {
      get { return false; }
    }

    bool ISelectionProvider.IsSelectionRequired
    {
      get { return false; }
    }
  }
}
