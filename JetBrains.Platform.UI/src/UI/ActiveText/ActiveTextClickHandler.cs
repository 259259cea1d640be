/*
 * Extends a DevExpress TreeList handler so that one column rendered as active text behaves like
 * links. The regular state shows a hand cursor over an anchor. On mouse up, the pressed state
 * resolves the anchor under the pointer and sends it to LinkNavigator with a host derived from the
 * node's Tag, or else falls back to normal handling. Both states find anchors through GetAnchor,
 * which reaches the cell's ActiveTextViewInfo and asks its ActiveText.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Handler;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using JetBrains.Application;
using JetBrains.CommonControls.ActiveRichText;
using JetBrains.UI.Controls.ActiveRichText;
using JetBrains.Util;

namespace JetBrains.UI.ActiveText
{
  public class ActiveTextClickHandler : TreeListHandler
  {
    internal class MyRegularState : RegularState
    {
      private readonly ActiveTextClickHandler myHandler;

      public MyRegularState(ActiveTextClickHandler handler) : base(handler)
      {
        myHandler = handler;
      }

      protected override void CheckMouseCursor(TreeListHitTest ht)
      {
        string anchor = myHandler.GetAnchor(ht);
        if (anchor != null)
        {
          Cursor.Current = Cursors.Hand;
        }
        else
        {
          base.CheckMouseCursor(ht);
        }
      }
    }

    private class MyNodePressedState : NodePressedState
    {
      private readonly ActiveTextClickHandler myHandler;

      public MyNodePressedState(ActiveTextClickHandler handler) : base(handler)
      {
        myHandler = handler;
      }

      public override void MouseUp(MouseEventArgs e, TreeListHitTest ht)
      {
        // The work runs through the shell's reentrancy guard, and any exception inside it is
        // logged rather than thrown back to the tree list.
        PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().ReentrancyGuard.ExecuteOrQueue(
          "ActiveTextClickHandler + MouseUp", () =>
          {
            try
            {
              string anchor = myHandler.GetAnchor(ht);
              if (anchor != null)
              {
                // Navigation happens under the shell read lock; the host comes from the node's Tag
                // via INodeHostProvider, which by default returns the Tag itself.
                using (PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().UsingReadLock())
                {
                  PlatformObsoleteStatics.Instance.GetComponent<LinkNavigator>().Navigate(anchor, myHandler.myNodeHostProvider.GetHost(ht.Node.Tag));
                }
              }
              else
              {
                // With no anchor under the pointer, ordinary node mouse-up handling runs with the
                // same event data.
                base.MouseUp(e, ht);
              }
            }
            catch (Exception ex)
            {
              Logger.LogException(ex);
            }
          }
          );

      }
    }

    private readonly int myActiveTextColumnIndex;
    private readonly INodeHostProvider myNodeHostProvider;

    public ActiveTextClickHandler(TreeList conflictsTreeList, int activeTextColumnIndex) : this(conflictsTreeList, activeTextColumnIndex, DefaultNodeHostProvider.Instance)
    {
    }

    public ActiveTextClickHandler(TreeList conflictsTreeList, int activeTextColumnIndex, INodeHostProvider nodeHostProvider) : base(conflictsTreeList)
    {
      myActiveTextColumnIndex = activeTextColumnIndex;
      myNodeHostProvider = nodeHostProvider;
    }

    /// <summary>
    /// Only the Regular and NodePressed states are replaced; every other state comes from the base
    /// handler.
    /// </summary>
    protected override TreeListControlState CreateState(TreeListState state)
    {
      switch (state)
      {
        case TreeListState.Regular:
          return new MyRegularState(this);
          
          case TreeListState.NodePressed:
          return new MyNodePressedState(this);
      }
      return base.CreateState(state);
    }

    public string GetAnchor(TreeListHitTest ht)
    {
      string anchor = null;
      // A hit outside a cell, on another column, or without a node gives null, which both states
      // treat as no link.
      if (ht.HitInfoType == HitInfoType.Cell)
      {
        TreeListNode node = ht.Node;
        // If we have clicked on the node but not on the particular column - do not navigate
        if (node != null && ht.CellInfo.Column.AbsoluteIndex == myActiveTextColumnIndex)
        {
          TreeList tree = node.TreeList;
          var viewInfo = tree.ViewInfo;
          TreeListColumn column = ht.CellInfo.Column;
          ColumnInfo colInfo = viewInfo.ColumnsInfo[column];
          RowInfo rowInfo = viewInfo.RowsInfo[node];
          CellInfo cell;
          // With no cached cells a cell is built from the active-text column's info just to get an
          // editor view info.
          if (rowInfo.Cells.Count == 0)
          {
            cell = viewInfo.CreateCellInfo(colInfo, rowInfo);
          }
          else
          {
            cell = (CellInfo)rowInfo.Cells[myActiveTextColumnIndex];
          }
          // A cell without an editor view info gets one created, so the ActiveText it holds can be
          // queried.
          if (cell.EditorViewInfo == null)
          {
            cell.CreateViewInfo();
          }
          ActiveTextViewInfo activeTextViewInfo = ((ActiveTextViewInfo) (cell.EditorViewInfo));
          // ht.MousePoint is passed unchanged; ActiveText subtracts the clip origin from its last
          // paint to locate the part.
          anchor = activeTextViewInfo.ActiveText.GetAnchor(ht.MousePoint);
        }
      }
      return anchor;
    }
  }
}
