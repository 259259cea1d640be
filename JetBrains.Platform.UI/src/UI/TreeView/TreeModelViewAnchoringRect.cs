/*
 * Tracks the on-screen rectangle of a tree-view node, or of one cell in it, and publishes it
 * through the inherited Rectangle property. It works in one of two modes. In one, a fixed node is
 * given. In the other, the node is null and the rect follows the view's focused node, being
 * recomputed on every SelectionChanged. UpdateAnchor picks the node and looks up its laid-out row.
 * It then narrows the row bounds with a cell renderer's tooltip area or a presentable item's
 * rich-text area. When the lifetime ends, the stored references are cleared, and later calls treat
 * the object as dead.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.CommonControls;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;

namespace JetBrains.UI.TreeView
{
  public class TreeModelViewAnchoringRect : AnchoringRect
  {
    /// <summary>
    /// Null means the whole row, or the presentable-item text, is measured instead of one cell.
    /// </summary>
    [CanBeNull] private TreeModelViewColumn myViewColumn;
    /// <summary>
    /// Null only in the dynamic mode, where the focused node is used at each update.
    /// </summary>
    [CanBeNull] private TreeModelViewNode myViewNode;
    /// <summary>
    /// Set to null when the lifetime terminates. UpdateAnchor returns early on null, and
    /// ClientToScreen throws ObjectDisposedException.
    /// </summary>
    private TreeModelView myTreeModelView;
    private readonly IThemedIconManager myThemedIconManager;

    public TreeModelViewAnchoringRect(
      [NotNull] Lifetime lifetime,
      [NotNull] TreeModelView treeModelView, 
      [NotNull] TreeModelViewNode node, [CanBeNull] TreeModelViewColumn column,
      [NotNull] IThemedIconManager themedIconManager)
      : this(lifetime, treeModelView, node, column, false, themedIconManager)
    {
    }

    public TreeModelViewAnchoringRect(
      [NotNull] Lifetime lifetime, 
      [NotNull] TreeModelView treeModelView, 
      [NotNull] TreeModelViewNode node, [NotNull] IThemedIconManager themedIconManager)
      : this(lifetime, treeModelView, node, null, false, themedIconManager)
    {
    }

    /// <summary>
    /// isNodeNullable is true only for the selection-following mode; otherwise a null viewNode is
    /// rejected.
    /// </summary>
    protected TreeModelViewAnchoringRect(
      [NotNull] Lifetime lifetime, 
      [NotNull] TreeModelView treeModelView,
      [CanBeNull] TreeModelViewNode viewNode, [CanBeNull] TreeModelViewColumn viewColumn, bool isNodeNullable,
      [NotNull] IThemedIconManager themedIconManager)
      : base(lifetime)
    {
      if (treeModelView == null) throw new ArgumentNullException("treeModelView");
      if (!isNodeNullable && viewNode == null) throw new ArgumentNullException("viewNode");

      myTreeModelView = treeModelView;
      myViewNode = viewNode;
      myViewColumn = viewColumn;
      myThemedIconManager = themedIconManager;

      // This is registered first, so every path that reads these fields must handle their being
      // null after termination.
      myLifetime.AddAction(() =>
                             {
                               myTreeModelView = null;
                               myViewNode = null;
                               myViewColumn = null;
                             });

      // With no fixed node the rect must follow focus. The bracket subscribes now and unsubscribes
      // when the lifetime ends.
      if (myViewNode == null)
      {
        myLifetime.AddBracket(() => myTreeModelView.SelectionChanged += OnSelectionChanged,
                              () => myTreeModelView.SelectionChanged -= OnSelectionChanged);
      }

      // Computes the initial value so Rectangle is valid right after construction.
      UpdateAnchor();
    }

    /// <summary>
    /// Builds a new three-entry array on each get, so a caller may change the result without
    /// affecting others.
    /// </summary>
    [NotNull]
    public static Anchoring2D[] DefaultAnchoringDispositions
    {
      get
      {
        return new[]
                 {
                   new Anchoring2D(Anchoring.LEFT, Anchoring.AFTER),
                   new Anchoring2D(Anchoring.LEFT, Anchoring.BEFORE),
                   new Anchoring2D(Anchoring.MIDDLE, Anchoring.MIDDLE),
                 };
      }
    }

    private void UpdateAnchor()
    {
      if (myTreeModelView == null)
        return;

      // The fixed node wins. If there is none, the currently focused node is used, and this may be
      // null when nothing is focused.
      var viewNode = myViewNode ?? myTreeModelView.FocusedNode;
      if (viewNode == null)
      {
        // An empty Rect marks "nothing to anchor to" for no node, no row info and no renderer
        // alike.
        Rectangle.Value = default(Rect);
        return;
      }

      // Null when the node has no row layout, so there are no bounds to report.
      var rowInfo = myTreeModelView.ViewInfo.RowsInfo[viewNode];
      if (rowInfo == null)
      {
        Rectangle.Value = default(Rect);
        return;
      }

      var rect = rowInfo.DataBounds;
      var treeModelView = myTreeModelView;
      if (treeModelView != null && myViewColumn != null)
      {
        // Cell mode: the cell value selects a renderer, and the renderer shrinks the row's data
        // bounds to its tooltip area, measured with a screen graphics context.
        var cellValue = viewNode.GetCellValue(myViewColumn);
        var renderer = cellValue != null ? treeModelView.GetRenderer(cellValue) : null;
        if (renderer == null)
        {
          Rectangle.Value = default(Rect);
          return;
        }

        using (var container = GraphicsContainer.FromScreen())
          rect = renderer.GetToolTipRectangle(container.Graphics, rect, cellValue, RenderParams.Empty);
      }
      else
      {
        // Without a column, only IPresentableItem nodes are narrowed to their rich-text area at 96
        // dpi; other nodes keep the full row data bounds.
        var item = viewNode as IPresentableItem;
        if (item != null)
        {
          using (var screen = GraphicsContainer.FromScreen())
            rect = PresentableItemRenderer.GetRichTextRectangle(screen.Graphics, rect, item, RenderParams.Empty,
                                                                myThemedIconManager,
                                                                RasterizationResolution.DeviceIndependent96dpi, false);
        }
      }

      // Converts the WinForms rectangle to a WPF Rect at 96 dpi before publishing it.
      Rectangle.Value = rect.ToAvalonRect96();
    }

    public static TreeModelViewAnchoringRect CreateFromSelectionDynamic(
      [NotNull] Lifetime lifetime,
      [NotNull] TreeModelView treeModelView,
      [NotNull] IThemedIconManager themedIconManager)
    {
      return new TreeModelViewAnchoringRect(lifetime, treeModelView, null, null, true,
        themedIconManager);
    }

    /// <summary>
    /// The lifetime, view and node are passed through; a null node still throws, because
    /// isNodeNullable is false.
    /// </summary>
    public static TreeModelViewAnchoringRect CreateFromNodeStatic(Lifetime lifetime, TreeModelView treeModelView,
      TreeModelViewNode viewNode, [NotNull] IThemedIconManager themedIconManager)
    {
      return new TreeModelViewAnchoringRect(lifetime, treeModelView, viewNode, null, false,
        themedIconManager);
    }

    [NotNull]
    public NestedAnchoringRect ClientToScreen(
      [NotNull] Lifetime lifetime,
      [NotNull] WindowsMessageHookManager hookman)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (hookman == null) throw new ArgumentNullException("hookman");

      // A terminated instance has no view to anchor to, so nesting it is refused.
      if (myTreeModelView == null)
        throw new ObjectDisposedException(GetType().AssemblyQualifiedName);

      // The nested rect and its window rect live only while both this rect's lifetime and the
      // caller's lifetime are alive.
      var intersection = Lifetimes.CreateIntersection(myLifetime, lifetime);
      var win32Rect = new WindowAnchoringRect(intersection, myTreeModelView, hookman);

      return new NestedAnchoringRect(intersection, this, win32Rect);
    }

    private void OnSelectionChanged(object sender, EventArgs e)
    {
      UpdateAnchor();
    }
  }
}
