/*
 * Adapts a tree control into a popup window context: it turns tree events into the popup events
 * the base class exposes, and CreateLayouter decides where a popup docks. Each subscribed handler
 * first reports AnyOtherAction and then the specific event. Selection and focused-node changes
 * report a selection change, horizontal and vertical scrolling report a scroll, and lost focus
 * reports deactivation. When built with a node, popups anchor to that node; otherwise they anchor
 * to the focused node, the first node, or the whole tree control.
 */
using System;
using DevExpress.Utils;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.DataFlow;
using JetBrains.ActionManagement;
using JetBrains.CommonControls;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Icons;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class TreeModelViewWindowContext : PopupWindowContext
  {
    private readonly TreeModelView myTreeControl;
    /// <summary>
    /// Null when the shorter constructor is used, which makes CreateLayouter pick an anchor node
    /// itself.
    /// </summary>
    private readonly TreeModelViewNode myTreeListNode;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly IThemedIconManager myThemedIconManager;

    public TreeModelViewWindowContext(Lifetime lifetime, TreeModelView treeControl, TreeModelViewNode treeListNode, IActionManager actionManager, WindowsMessageHookManager windowsMessageHookManager, IThemedIconManager themedIconManager)
      : this(lifetime, treeControl, actionManager, windowsMessageHookManager, themedIconManager)
    {
      myTreeListNode = treeListNode;
    }

    public TreeModelViewWindowContext(Lifetime lifetime, TreeModelView treeControl, IActionManager actionManager,
      WindowsMessageHookManager windowsMessageHookManager, IThemedIconManager themedIconManager)
      : base(lifetime, actionManager)
    {
      myTreeControl = treeControl;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myThemedIconManager = themedIconManager;

      // Each bracket subscribes now and unsubscribes when the context's lifetime ends, so the tree
      // stops raising popup events once the context is gone.
      myLifetime.AddBracket(() => myTreeControl.LostFocus += Tree_OnLostFocus, () => myTreeControl.LostFocus -= Tree_OnLostFocus);
      myLifetime.AddBracket(() => myTreeControl.TopVisibleNodeIndexChanged += Tree_OnTopVisibleNodeIndexChanged, () => myTreeControl.TopVisibleNodeIndexChanged -= Tree_OnTopVisibleNodeIndexChanged);
      myLifetime.AddBracket(() => myTreeControl.LeftCoordChanged += Tree_OnLeftCoordChanged, () => myTreeControl.LeftCoordChanged -= Tree_OnLeftCoordChanged);
      myLifetime.AddBracket(() => myTreeControl.FocusedNodeChanged += Tree_OnFocusedNodeChanged, () => myTreeControl.FocusedNodeChanged -= Tree_OnFocusedNodeChanged);
      myLifetime.AddBracket(() => myTreeControl.SelectionChanged += Tree_OnSelectionChanged, () => myTreeControl.SelectionChanged -= Tree_OnSelectionChanged);
    }

    private void Tree_Disposed(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireDeactivated();
    }

    private void Tree_OnSelectionChanged(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireSelectionChanged();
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

    private void Tree_OnTopVisibleNodeIndexChanged(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireScroll();
    }

    private void Tree_OnLostFocus(object sender, EventArgs e)
    {
      FireAnyOtherAction();
      FireDeactivated();
    }

    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Review.")]
    public override IPopupLayouter CreateLayouter(Lifetime lifetime)
    {
      if (myTreeListNode == null)
      {
        // Prefers the focused node and falls back to the first node; either one is cast to
        // TreeModelViewNode, so any other node type throws here.
        var node = (TreeModelViewNode)(myTreeControl.FocusedNode ?? myTreeControl.Nodes.FirstNode);
        IAnchoringRect anchoringRect;
        if (node != null)
        {
          // Computes the node's rectangle in the tree's client coordinates and converts it to
          // screen coordinates for placing the popup.
          anchoringRect = TreeModelViewAnchoringRect.CreateFromNodeStatic(lifetime, myTreeControl, node, myThemedIconManager).ClientToScreen(lifetime, myWindowsMessageHookManager);
        }
        else
        {
          // An empty tree has no node, so the popup anchors to the tree control's window as a
          // whole.
          anchoringRect = new WindowAnchoringRect(lifetime, myTreeControl, myWindowsMessageHookManager);
        }
        return new DockingLayouter(lifetime, anchoringRect, TreeModelViewAnchoringRect.DefaultAnchoringDispositions, 0, true);
      }
      // A node given at construction always takes precedence over focus, so the popup stays tied
      // to it even if the selection moves.
      IAnchoringRect leftAnchoringRect = TreeModelViewAnchoringRect.CreateFromNodeStatic(lifetime, myTreeControl, myTreeListNode, myThemedIconManager).ClientToScreen(lifetime, myWindowsMessageHookManager);
      return new DockingLayouter(lifetime, leftAnchoringRect, TreeModelViewAnchoringRect.DefaultAnchoringDispositions, 0, true);
    }
  }
}
