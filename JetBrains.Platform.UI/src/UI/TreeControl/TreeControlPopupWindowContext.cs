/*
 * Adapts a DevExpress TreeList into a popup window context by turning tree events into the base
 * class's notifications and by supplying a layouter that docks the popup at a tree node. Every
 * event subscription is bracketed by the lifetime, so the handlers detach when it ends. Each
 * handler first reports a generic user action and then the specific kind: selection change, scroll
 * or deactivation. CreateLayouter anchors at the fixed node if one was given; otherwise it uses
 * the focused or first node at call time, or the whole control when the tree has no nodes.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;

namespace JetBrains.UI.TreeControl
{
  public class TreeControlPopupWindowContext : PopupWindowContext
  {
    private readonly TreeList myTreeControl;
    private readonly TreeListNode myTreeListNode;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;

    public TreeControlPopupWindowContext(Lifetime lifetime, TreeList treeControl, TreeListNode treeListNode, IActionManager actionManager, WindowsMessageHookManager windowsMessageHookManager)
      : this(lifetime, treeControl, actionManager, windowsMessageHookManager)
    {
      // Assigned after the chained constructor has already subscribed to tree events. Leaving it
      // null selects the focused-node path in CreateLayouter.
      myTreeListNode = treeListNode;
    }

    public TreeControlPopupWindowContext(Lifetime lifetime, TreeList treeControl, IActionManager actionManager, WindowsMessageHookManager windowsMessageHookManager)
      : base(lifetime, actionManager)
    {
      myTreeControl = treeControl;
      myWindowsMessageHookManager = windowsMessageHookManager;

      myLifetime.AddBracket(() => treeControl.LostFocus += Tree_OnLostFocus, () => treeControl.LostFocus -= Tree_OnLostFocus);
      // Changes to the top visible row and to the left coordinate are both reported as scrolling,
      // so the popup can react to vertical and horizontal movement alike.
      myLifetime.AddBracket(() => myTreeControl.TopVisibleNodeIndexChanged += Tree_OnTopVisibleNodeIndexChanged, () => myTreeControl.TopVisibleNodeIndexChanged -= Tree_OnTopVisibleNodeIndexChanged);
      myLifetime.AddBracket(() => myTreeControl.LeftCoordChanged += Tree_OnLeftCoordChanged, () => myTreeControl.LeftCoordChanged -= Tree_OnLeftCoordChanged);
      myLifetime.AddBracket(() => myTreeControl.FocusedNodeChanged += Tree_OnFocusedNodeChanged, () => myTreeControl.FocusedNodeChanged -= Tree_OnFocusedNodeChanged);
      myLifetime.AddBracket(() => myTreeControl.SelectionChanged += Tree_OnSelectionChanged, () => myTreeControl.SelectionChanged -= Tree_OnSelectionChanged);
    }

    private void Tree_OnFocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e)
    {
      FireAnyOtherAction();
      FireSelectionChanged();
    }

    private void Tree_OnLeftCoordChanged(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireScroll();
    }

    private void Tree_OnLostFocus(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireDeactivated();
    }

    private void Tree_OnSelectionChanged(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireSelectionChanged();
    }

    private void Tree_OnTopVisibleNodeIndexChanged(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireScroll();
    }

    public override IPopupLayouter CreateLayouter(Lifetime lifetime)
    {
      if (myTreeListNode == null)
      {
        // The node is chosen once, here, and its anchor is static: it stays on that node even if
        // focus moves while the popup is open.
        TreeListNode node = myTreeControl.FocusedNode ?? myTreeControl.Nodes.FirstNode;
        AnchoringRect anchor;
        if (node != null)
        {
          // ClientToScreen nests the node's row rectangle inside the tree control's window
          // rectangle, giving the layouter screen coordinates.
          anchor = TreeControlNodeAnchoringRect.CreateFromNodeStatic(lifetime, myTreeControl, node).ClientToScreen(lifetime, myWindowsMessageHookManager);
        }
        else
        {
          // quite exotic case when TreeList is empty. 
          // Seems even logical to show popup window around the control by itself
          anchor = new WindowAnchoringRect(lifetime, myTreeControl, myWindowsMessageHookManager);
        }

        return new DockingLayouter(lifetime, anchor, TreeControlNodeAnchoringRect.DefaultAnchoringDispositions);
      }

      // With a fixed node the popup docks to that node's row, whatever the current focus is.
      return new DockingLayouter(lifetime, TreeControlNodeAnchoringRect.CreateFromNodeStatic(lifetime, myTreeControl, myTreeListNode).ClientToScreen(lifetime, myWindowsMessageHookManager), TreeControlNodeAnchoringRect.DefaultAnchoringDispositions);
    }
  }
}
