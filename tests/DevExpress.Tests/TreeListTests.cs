using System.Collections;
using System.Drawing;
using System.Reflection;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Xunit;

namespace DevExpress.Tests
{
  /// <summary>
  /// The tree list stand-in: nodes, expansion, focus and selection, layout and hit testing, check editing, and the
  /// private members the platform's tree control reaches by reflection.
  /// </summary>
  public class TreeListTests
  {
    private static TreeList CreateTree(out TreeListNode a, out TreeListNode a1, out TreeListNode b)
    {
      var tree = new TreeList { Size = new Size(200, 200) };
      tree.Columns.Add(new TreeListColumn { Caption = "Name", VisibleIndex = 0 });
      tree.BeginUnboundLoad();
      a = tree.AppendNode(new object[] { "a" }, null);
      a1 = tree.AppendNode(new object[] { "a1" }, a);
      tree.AppendNode(new object[] { "a2" }, a);
      b = tree.AppendNode(new object[] { "b" }, null);
      tree.EndUnboundLoad();
      return tree;
    }

    [Fact]
    public void NodesHoldValuesAndChildren()
    {
      TreeListNode a, a1, b;
      using (var tree = CreateTree(out a, out a1, out b))
      {
        Assert.Equal(2, tree.Nodes.Count);
        Assert.Same(a, a1.ParentNode);
        Assert.Equal(1, a1.Level);
        Assert.True(a.HasChildren);
        Assert.Equal("a1", a1.GetValue(tree.Columns[0]));
        Assert.Equal("b", b.GetDisplayText(0));
        Assert.Same(b, a.NextNode);
        Assert.Same(a1, a.FirstNode);
        Assert.Same(a1, tree.FindNodeByID(a1.Id));
      }
    }

    [Fact]
    public void ExpandingShowsChildrenAsRows()
    {
      TreeListNode a, a1, b;
      using (var tree = CreateTree(out a, out a1, out b))
      {
        var expanded = new ArrayList();
        tree.AfterExpand += (sender, e) => expanded.Add(e.Node);
        Assert.Equal(2, tree.RowCount);
        a.Expanded = true;
        Assert.Equal(4, tree.RowCount);
        Assert.Same(a1, tree.GetNodeByVisibleIndex(1));
        Assert.Equal(3, tree.GetVisibleIndexByNode(b));
        Assert.Equal(new object[] { a }, expanded.ToArray());
        a1.Visible = false;
        Assert.Equal(3, tree.RowCount);
      }
    }

    [Fact]
    public void FocusSelectsInSingleSelectionAndCollapseMovesFocusUp()
    {
      TreeListNode a, a1, b;
      using (var tree = CreateTree(out a, out a1, out b))
      {
        TreeListNode reported = null;
        tree.FocusedNodeChanged += (sender, e) => reported = e.Node;
        a.Expanded = true;
        tree.FocusedNode = a1;
        Assert.Same(a1, reported);
        Assert.True(a1.Selected);
        Assert.Single(tree.Selection);
        Assert.Equal(1, tree.FocusedRowIndex);
        a.Expanded = false;
        Assert.Same(a, tree.FocusedNode);
        tree.Nodes.Clear();
        Assert.Null(tree.FocusedNode);
        Assert.Empty(tree.Selection);
      }
    }

    [Fact]
    public void HitTestFindsCellsAndExpandButtons()
    {
      TreeListNode a, a1, b;
      using (var tree = CreateTree(out a, out a1, out b))
      {
        tree.OptionsView.ShowColumns = false;
        tree.OptionsView.ShowIndicator = false;
        tree.LayoutChanged();
        var rows = tree.ViewInfo.RowsInfo;
        Assert.Equal(2, rows.Count);
        var row = rows[a];
        Assert.NotNull(row);
        Rectangle cell = row[tree.Columns[0]].Bounds;
        var cellHit = tree.CalcHitInfo(new Point(cell.Left + 2, cell.Top + 2));
        Assert.Equal(HitInfoType.Cell, cellHit.HitInfoType);
        Assert.Same(a, cellHit.Node);
        Rectangle button = row.ButtonBounds;
        Assert.False(button.IsEmpty);
        var buttonHit = tree.CalcHitInfo(new Point(button.Left + 1, button.Top + 1));
        Assert.Equal(HitInfoType.Button, buttonHit.HitInfoType);
      }
    }

    [Fact]
    public void MakingARowVisibleScrollsToIt()
    {
      using (var tree = new TreeList { Size = new Size(200, 100) })
      {
        tree.Columns.Add(new TreeListColumn { VisibleIndex = 0 });
        TreeListNode last = null;
        for (int i = 0; i < 50; i++)
          last = tree.AppendNode(new object[] { "node " + i }, null);
        tree.LayoutChanged();
        Assert.Equal(0, tree.TopVisibleNodeIndex);
        Assert.Null(tree.ViewInfo.RowsInfo[last]);
        tree.FocusedNode = last;
        Assert.True(tree.TopVisibleNodeIndex > 0);
        Assert.NotNull(tree.ViewInfo.RowsInfo[last]);
        Assert.True(tree.ViewInfo.ViewRects.Client.Width < 200 - 2);
      }
    }

    [Fact]
    public void CheckColumnTogglesThroughTheEditor()
    {
      using (var tree = new TreeList { Size = new Size(200, 100) })
      {
        var check = new RepositoryItemCheckEdit();
        var active = new TreeListColumn { VisibleIndex = 0, ColumnEdit = check };
        tree.Columns.Add(active);
        tree.RepositoryItems.Add(check);
        var node = tree.AppendNode(new object[] { false }, null);
        bool changed = false;
        check.CheckedChanged += (sender, e) =>
        {
          changed = true;
          tree.PostEditor();
        };
        tree.FocusedNode = node;
        tree.FocusedColumn = active;
        tree.ShowEditor();
        Assert.True(changed);
        Assert.Equal(true, node.GetValue(active));
        Assert.Null(tree.ActiveEditor);
      }
    }

    [Fact]
    public void PrivateMembersUsedByReflectionExist()
    {
      const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
      Assert.NotNull(typeof(TreeListNodes).GetField("nodes", flags));
      Assert.NotNull(typeof(TreeList).GetField("topVisibleNode", flags));
      foreach (var name in new[] { "SetFocusedRowIndexCore", "SetFocusedNodeCore", "ResetNodesCounters", "ClearAutoHeights" })
        Assert.NotNull(typeof(TreeList).GetMethod(name, flags));
    }
  }
}
