/*
 * Draws a checkbox at the left edge of the first column for each node that the check-state handler
 * marks as having one, and toggles those boxes by mouse click or the Space key. The control keeps
 * no check state itself: it asks OnGetTreeNodeCheckState for it and reports toggles through
 * OnToggleTreeNodeCheckState. Mouse handlers record a hot node and a pressed node and call
 * Refresh. The nested painter reads both fields to pick the glyph look, widens rows for the box,
 * and shifts text, image hit tests and painting to the right of it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Drawing;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public class TreeControlWithCheckBoxes : SimpleTreeControl
  {
    /// <summary>
    /// Node whose checkbox is under the mouse, or null; set on mouse move, cleared on leave, and
    /// drawn as Hot by the painter.
    /// </summary>
    private TreeListNode myHotNode;
    /// <summary>
    /// Node whose checkbox received the left button down; a toggle happens only if the button is
    /// released over this same checkbox.
    /// </summary>
    private TreeListNode myPressedNode;

    public TreeControlWithCheckBoxes()
      : base(PlatformObsoleteStatics.Instance.GetComponent<FontsManager>(), PlatformObsoleteStatics.Instance.GetComponent<IThemedIconManager>())
    {
    }

    public event GetTreeNodeCheckStateHandler OnGetTreeNodeCheckState;

    public event ToggleTreeNodeCheckStateHandler OnToggleTreeNodeCheckState;

    /// <summary>
    /// With no subscriber every node reports Unchecked and no checkbox, so the control then behaves
    /// like a plain tree.
    /// </summary>
    protected virtual void GetTreeNodeCheckState(DevExpressTreeNode node, out CheckState state, out bool hasCheckBox)
    {
      GetTreeNodeCheckStateHandler handler = OnGetTreeNodeCheckState;
      if (handler != null)
      {
        handler(node, out state, out hasCheckBox);
        return;
      }
      state = CheckState.Unchecked;
      hasCheckBox = false;
    }

    /// <summary>
    /// The control never changes state here; the subscriber must update whatever
    /// GetTreeNodeCheckState reads, or the box will not appear to change after Refresh.
    /// </summary>
    protected virtual void ToggleTreeNodeCheckState(ICollection<DevExpressTreeNode> nodes)
    {
      ToggleTreeNodeCheckStateHandler handler = OnToggleTreeNodeCheckState;
      if (handler != null)
        handler(nodes);
    }

    private bool HasCheckBox(DevExpressTreeNode node)
    {
      CheckState state;
      bool hasCheckBox;
      GetTreeNodeCheckState(node, out state, out hasCheckBox);
      return hasCheckBox;
    }

    /// <summary>
    /// Hit area takes the full row height and the checkbox width at the cell's left edge: a cell at
    /// (20,40) of height 18 with a 13x13 box gives (20,40,13,18).
    /// </summary>
    private Rectangle CheckBoxRect(TreeListNode node)
    {
      CellInfo cellInfo = ViewInfo.RowsInfo[node][Columns[0]];
      Rectangle bounds = cellInfo.Bounds;
      Size checkBoxSize = ((TreeControlWithCheckNodePainter)NodePainter).GetCheckBoxSize();
      return new Rectangle(bounds.Left, bounds.Top, checkBoxSize.Width, bounds.Height);
    }

    /// <summary>
    /// Same box centred vertically for the glyph: with the same numbers the top is 40+(18-13)/2 =
    /// 42, giving (20,42,13,13).
    /// </summary>
    private Rectangle CheckBoxRectPrecise(TreeListNode node)
    {
      CellInfo cellInfo = ViewInfo.RowsInfo[node][Columns[0]];
      Rectangle bounds = cellInfo.Bounds;
      Size checkBoxSize = ((TreeControlWithCheckNodePainter)NodePainter).GetCheckBoxSize();
      return new Rectangle(bounds.Left, bounds.Top + (bounds.Height - checkBoxSize.Height) / 2, checkBoxSize.Width, checkBoxSize.Height);
    }

    /// <summary>
    /// Returns the node only when its row has a checkbox and the point lies inside CheckBoxRect;
    /// otherwise null. Each hit node is cast to DevExpressTreeNode.
    /// </summary>
    private TreeListNode IsOverCheckBox(Point point)
    {
      TreeListHitInfo hitInfo = CalcHitInfo(point);
      if (hitInfo.Node != null && HasCheckBox((DevExpressTreeNode)hitInfo.Node))
      {
        if (CheckBoxRect(hitInfo.Node).Contains(point))
          return hitInfo.Node;
      }
      return null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      // Space toggles every selected node that has a checkbox in a single handler call; the key is
      // marked handled and the tree refreshed even when no selected node has one.
      if (e.KeyCode == Keys.Space)
      {
        List<DevExpressTreeNode> nodes = new List<DevExpressTreeNode>();
        CheckState state;
        bool hasCheckBox;
        foreach (DevExpressTreeNode node in Selection)
        {
          GetTreeNodeCheckState(node, out state, out hasCheckBox);
          if (hasCheckBox)
            nodes.Add(node);
        }
        if (nodes.Count > 0)
          ToggleTreeNodeCheckState(nodes);
        Refresh();
        e.Handled = true;
      }
      base.OnKeyDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      TreeListNode oldHotNode = myHotNode;
      myHotNode = IsOverCheckBox(new Point(e.X, e.Y));
      // Repaints only when the hot node changes, so moving within one checkbox causes no redraw.
      if (myHotNode != oldHotNode)
        Refresh();
      base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        // A press outside any checkbox stores null, so the matching mouse up toggles nothing.
        myPressedNode = IsOverCheckBox(new Point(e.X, e.Y));
        Refresh();
      }
      base.OnMouseDown(e);
    }

    protected override void OnLeave(EventArgs e)
    {
      // Clearing both fields on leave keeps a box from staying drawn as hot or pressed.
      if (myHotNode != null || myPressedNode != null)
      {
        myHotNode = null;
        myPressedNode = null;
        Refresh();
      }
      base.OnLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left && myPressedNode != null)
      {
        // Releasing over a different node or off the box cancels the toggle, but the pressed node
        // is still cleared.
        if (IsOverCheckBox(new Point(e.X, e.Y)) == myPressedNode)
          ToggleTreeNodeCheckState(new DevExpressTreeNode[] { (DevExpressTreeNode)myPressedNode });
        myPressedNode = null;
        Refresh();
      }
      base.OnMouseUp(e);
    }

    protected override NodePainter CreateNodePainter(FontsManager fontsManager, IThemedIconManager themedIconManager)
    {
      return new TreeControlWithCheckNodePainter(this, fontsManager, themedIconManager);
    }

    public class TreeControlWithCheckNodePainter : NodePainter
    {
      /// <summary>
      /// Shared by size measurement and drawing so the measured box matches the drawn one.
      /// </summary>
      private const DevExpress.XtraEditors.Controls.CheckStyles CheckBoxStyle = (DevExpress.XtraEditors.Controls.CheckStyles)(-2);

      private readonly TreeControlWithCheckBoxes myTreeList;
      /// <summary>
      /// Empty means not yet measured; filled by the first GetCheckBoxSize call.
      /// </summary>
      private Size myCheckBoxSize = Size.Empty;

      public TreeControlWithCheckNodePainter(TreeControlWithCheckBoxes treeList, FontsManager fontsManager, IThemedIconManager themedIconManager)
        : base(treeList, fontsManager, themedIconManager)
      {
        myTreeList = treeList;
      }

      /// <summary>
      /// Moves the cell's left edge to the checkbox's right edge and narrows it by the box width,
      /// so image and text hit tests ignore the box area.
      /// </summary>
      private void PatchCellBoundsByCheckBox(DevExpressTreeNode node, ref Rectangle cellBounds)
      {
        if (myTreeList.HasCheckBox(node))
        {
          Rectangle checkBoxRect = myTreeList.CheckBoxRect(node);
          cellBounds = new Rectangle(checkBoxRect.Right, cellBounds.Top, cellBounds.Width - checkBoxRect.Width, cellBounds.Height);
        }
      }

      public override PresentableItemImage ImageHitTest(DevExpressTreeNode node, Rectangle cellBounds, Point pos, out Rectangle imageRect)
      {
        PatchCellBoundsByCheckBox(node, ref cellBounds);
        return base.ImageHitTest(node, cellBounds, pos, out imageRect);
      }

      public override bool TextRectangleHitTest(DevExpressTreeNode node, Rectangle cellBounds, Point pos, out Rectangle textRect)
      {
        PatchCellBoundsByCheckBox(node, ref cellBounds);
        return base.TextRectangleHitTest(node, cellBounds, pos, out textRect);
      }

      public override int GetCellWidth(ITreeCellPresentation cell, Graphics graphics)
      {
        // A checkbox adds its width to the cell, and the height below is raised to at least the
        // box height.
        int width = base.GetCellWidth(cell, graphics);
        if (myTreeList.HasCheckBox(cell.Node))
          width += GetCheckBoxSize().Width;
        return width;
      }

      public override int GetCellHeight(ITreeCellPresentation cell, Graphics graphics)
      {
        int height = base.GetCellHeight(cell, graphics);
        if (myTreeList.HasCheckBox(cell.Node))
          height = Math.Max(height, GetCheckBoxSize().Height);
        return height;
      }

      public Size GetCheckBoxSize()
      {
        using (IGraphicsContainer container = GraphicsContainer.FromGraphicsOrControl(myTreeList.ViewInfo.GInfo.Graphics, myTreeList))
        {
          // Measured only on the first call with the check painter and then reused.
          if (myCheckBoxSize == Size.Empty)
          {
            CheckObjectInfoArgs infoArgs = new CheckObjectInfoArgs(new AppearanceObject());
            infoArgs.Cache = myTreeList.ViewInfo.GInfo.Cache;
            infoArgs.CheckStyle = CheckBoxStyle;
            myCheckBoxSize = ObjectPainter.CalcObjectMinBounds(container.Graphics, CheckBoxPainter(), infoArgs).Size;
          }
          return myCheckBoxSize;
        }
      }

      private static WindowsXPCheckObjectPainter CheckBoxPainter()
      {
        return new WindowsXPCheckObjectPainter();
      }

      public override bool Paint(ITreeCellPresentation cell, bool selected, bool focused, CustomDrawNodeCellEventArgs args)
      {
        CheckState state;
        bool hasCheckBox;
        myTreeList.GetTreeNodeCheckState(cell.Node, out state, out hasCheckBox);
        if (hasCheckBox)
        {
          Rectangle checkBoxRect = myTreeList.CheckBoxRect(cell.Node);
          // Fills the full-height box area with the row background before the glyph is drawn over
          // it.
          using (Brush brush = new SolidBrush(RowBackColor(cell.Node)))
          {
            args.Graphics.FillRectangle(brush, checkBoxRect);
          }

          CheckObjectInfoArgs infoArgs = new CheckObjectInfoArgs(new AppearanceObject());
          infoArgs.Cache = myTreeList.ViewInfo.GInfo.Cache;
          infoArgs.CheckStyle = CheckBoxStyle;
          infoArgs.CheckState = state;
          infoArgs.GlyphRect = myTreeList.CheckBoxRectPrecise(cell.Node);
          infoArgs.State = ObjectState.Normal;
          // Pressed shows only while the pointer is still over the pressed box; if the pointer has
          // left every box the pressed node falls back to Hot, and over another box it draws
          // Normal.
          if (args.Node == myTreeList.myHotNode)
            infoArgs.State |= ObjectState.Hot;
          if (args.Node == myTreeList.myPressedNode && myTreeList.myHotNode == myTreeList.myPressedNode)
            infoArgs.State |= ObjectState.Pressed;
          if (args.Node == myTreeList.myPressedNode && myTreeList.myHotNode == null)
            infoArgs.State |= ObjectState.Hot;
          if (!cell.Node.DevExpressTreeControl.Enabled)
            infoArgs.State |= ObjectState.Disabled;
          ObjectPainter.DrawObject(args.Cache, CheckBoxPainter(), infoArgs);

          // Text area starts at the box's right edge; the event args are rebuilt with these bounds
          // so the base painter draws content after the checkbox.
          Rectangle textBounds = new Rectangle(checkBoxRect.Right, args.Bounds.Top, args.Bounds.Right - checkBoxRect.Right, args.Bounds.Height);
          args = new CustomDrawNodeCellEventArgs(args.Cache, textBounds, args.Appearance, args.EditPainter, args.Column, args.Node, args.EditViewInfo, args.Focused);
        }
        return base.Paint(cell, selected, focused, args);
      }
    }
  }
}
