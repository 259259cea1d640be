/*
 * Installs a custom regular-state handler in the tree list so that key handling and node
 * expand/collapse run inside TreeModelView.ExecuteWithGuard under the "OnExpandNode" key. Every
 * other state keeps the library's own handler.
 */
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Handler;
using DevExpress.XtraTreeList.Nodes;

namespace JetBrains.UI.TreeView
{
	class TreeModelViewHandler : TreeListHandler
	{
		public TreeModelViewHandler(TreeList treeList)
			: base(treeList)
		{
		}

		protected override TreeListControlState CreateState(TreeListState state)
		{
			if (state == TreeListState.Regular)
				return new TreeModelViewRegularState(this);
			return base.CreateState(state);
		}
	}

	class TreeModelViewRegularState : RegularState
	{
		public TreeModelViewRegularState(TreeModelViewHandler handler)
			: base(handler)
		{
		}

		/// <summary>
		/// Key handling runs under the same guard key as expansion, so both share one guard.
		/// </summary>
		protected override void KeyDownCore(KeyEventArgs e)
		{
			// ReSharper disable RedundantCast
			((TreeModelView)TreeList).ExecuteWithGuard("OnExpandNode", delegate { base.KeyDownCore(e); });
			// ReSharper restore RedundantCast
		}

		/// <summary>
		/// Toggles the node's expanded flag, inside the guard, instead of using the base expand
		/// behavior.
		/// </summary>
		protected override void OnExpandNode(TreeListNode node)
		{
			// ReSharper disable RedundantCast
			((TreeModelView)TreeList).ExecuteWithGuard("OnExpandNode", delegate { node.Expanded = !node.Expanded; });
			// ReSharper restore RedundantCast
		}
	}
}
