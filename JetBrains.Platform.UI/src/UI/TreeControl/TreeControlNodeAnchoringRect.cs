using System;
using System.Windows;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;

namespace JetBrains.UI.TreeControl
{
  /// <summary>
  /// An extension of <see cref="AnchoringRect"/> which is specialized towards DevExpress <see cref="TreeList"/>.
  /// This version introduces the notion of the selected node of the TreeList and updates itself accordingly.
  /// </summary>
  public class TreeControlNodeAnchoringRect : AnchoringRect
  {
    [CanBeNull] private TreeListColumn myColumn;
    [CanBeNull] private TreeListNode myNode;
    private TreeList myTreeControl;

    public TreeControlNodeAnchoringRect([NotNull] Lifetime lifetime, [NotNull] TreeList treeControl, [NotNull] TreeListNode node, [CanBeNull] TreeListColumn column)
      : this(lifetime, treeControl, node, column, false)
    {
    }

    public TreeControlNodeAnchoringRect([NotNull] Lifetime lifetime, [NotNull] TreeList treeControl, [NotNull] TreeListNode node)
      : this(lifetime, treeControl, node, null, false)
    {
    }

    /// <summary>
    /// A null node is only allowed through the selection-tracking factory. In that mode the anchor
    /// follows the focused node instead of a fixed one.
    /// </summary>
    protected TreeControlNodeAnchoringRect([NotNull] Lifetime lifetime, [NotNull] TreeList treeControl, TreeListNode node, TreeListColumn column, bool isNodeNullable)
      : base(lifetime)
    {
      // if node is null it means that we want to monitor selection of tree control
      if (treeControl == null) { throw new ArgumentNullException("treeControl"); }

      if (!isNodeNullable  // not allowed to be null
        && node == null) { throw new ArgumentNullException("node"); }

      myTreeControl = treeControl;
      myNode = node;
      myColumn = column;

      // References are dropped when the lifetime ends so a late event cannot reach a disposed
      // tree. UpdateAnchor and ClientToScreen check for this.
      myLifetime.AddAction(() =>
       {
         myTreeControl = null;
         myNode = null;
         myColumn = null;
       });

      if (myNode == null)
      {
        // Only the dynamic form subscribes, and the bracket unsubscribes when the lifetime ends.
        myLifetime.AddBracket(() => treeControl.SelectionChanged += OnSelectionChanged, () => treeControl.SelectionChanged -= OnSelectionChanged);
      }
      UpdateAnchor();
    }

    [NotNull]
    public static Anchoring2D[] DefaultAnchoringDispositions
    {
      get
      {
        // Tried in order: left-aligned below the row, then above it, then centred.
        return new[] {new Anchoring2D(Anchoring.LEFT, Anchoring.AFTER), new Anchoring2D(Anchoring.LEFT, Anchoring.BEFORE), new Anchoring2D(Anchoring.MIDDLE, Anchoring.MIDDLE) };
      }
    }

    public static TreeControlNodeAnchoringRect CreateFromNodeStatic([NotNull] Lifetime lifetime, [NotNull] TreeList treeControl, [NotNull] TreeListNode node)
    {
      return new TreeControlNodeAnchoringRect(lifetime, treeControl, node, null, false);
    }

    public static TreeControlNodeAnchoringRect CreateFromSelectionDynamic([NotNull] Lifetime lifetime, [NotNull] TreeList treeControl)
    {
      return new TreeControlNodeAnchoringRect(lifetime, treeControl, null, null, true);
    }

    /// <summary>
    /// Create a version of this anchor which is based in screen coordinates instead of client window coordinates.
    /// </summary>
    [NotNull]
    public NestedAnchoringRect ClientToScreen([NotNull] Lifetime lifetime, [NotNull] WindowsMessageHookManager hookman)
    {
      // We create a nested version of anchor where:
      //  the outer part of the nest = the position of the control into parent
      //  the inner part of the nest = the position of the node into the tree
      // Together they form the referent anchor for the caller.

      if (lifetime == null) { throw new ArgumentNullException("lifetime"); }
      if (hookman == null) { throw new ArgumentNullException("hookman"); }
      if (myTreeControl == null) { throw new ObjectDisposedException(GetType().AssemblyQualifiedName); }

      // The intersection ends when either this anchor or the caller's lifetime ends, so the nested
      // rect never outlives its inner part.
      Lifetime nestedLifetime = Lifetimes.CreateIntersection(myLifetime, lifetime);
      return new NestedAnchoringRect(nestedLifetime, this, new WindowAnchoringRect(nestedLifetime, myTreeControl, hookman));
    }

    #region private methods

    private void OnSelectionChanged(object sender, EventArgs e)
    {
      UpdateAnchor();
    }

    private void UpdateAnchor()
    {
      if (myTreeControl == null) { return; }

      // With no fixed node, the focused node is used.
      TreeListNode node = myNode ?? myTreeControl.FocusedNode;
      if (node == null)
      {
        Rectangle.Value = new Rect();
        return;
      }

      // A node scrolled out of view has no row info, so the anchor collapses to an empty rect
      // rather than a stale position.
      RowInfo rowInfo = myTreeControl.ViewInfo.RowsInfo[node];
      if (rowInfo == null)
      {
        Rectangle.Value = new Rect();
        return;
      }

      // Row bounds are in tree client coordinates; ClientToScreen adds the window offset.
      Rectangle.Value = rowInfo.DataBounds.ToAvalonRect96();
    }

    #endregion
  }
}
