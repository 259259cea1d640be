/*
 * Adds the set of checked leaf nodes to the saved tree view state, storing them by data value so
 * they can be matched again after the model changes. Save walks the whole model from its roots and
 * records each leaf whose state is Checked. Restore runs the base restore first and then checks
 * every node the model returns for each saved value.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.TreeModels;

namespace JetBrains.UI.TreeView
{
	public class TreeModelViewStateChecked : TreeModelViewState
	{
		readonly HashSet<object> myChecked = new HashSet<object>();

		public TreeModelViewStateChecked(TreeModelView view)
			: base(view)
		{}

		public override void Save()
		{
			base.Save();
			myChecked.Clear();

			var view = View as TreeModelViewChecked;
			if (view != null && view.Model != null)
			{
				SaveChecked(view, view.Model.RootsUnsorted);
			}
		}

		public override void Restore()
		{
			base.Restore();
			RestoreChecked();
		}

		#region Private methods

		void SaveChecked(TreeModelViewChecked view, IEnumerable<TreeModelNode> items)
		{
			foreach (var item in items)
			{
				// Parents are not recorded, only descended into, so checked leaves at any depth
				// are found.
				if (view.GetNodeState(item) == CheckState.Checked &&
					!item.HasChildren)
				{
					myChecked.Add(item.DataValue);
				}

				if (item.HasChildren)
				{
					SaveChecked(view, item.ChildrenUnsorted);
				}
			}
		}

		void RestoreChecked()
		{
			var view = View as TreeModelViewChecked;
			if (view == null) return;

			foreach (var dataValue in myChecked)
			{
				foreach (var node in view.Model.GetNodes(dataValue))
				{
					view.SetNodeState(node, CheckState.Checked);
				}
			}
		}

		#endregion
	}
}
