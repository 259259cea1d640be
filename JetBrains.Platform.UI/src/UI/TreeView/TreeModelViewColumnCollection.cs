/*
 * Makes the owning tree list create TreeModelViewColumn objects, which the dumper and visitor cast
 * each column to.
 */
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;

namespace JetBrains.UI.TreeView
{
	public class TreeModelViewColumnCollection : TreeListColumnCollection
	{
		public TreeModelViewColumnCollection(TreeList owner)
			: base(owner)
		{
		}

		protected override TreeListColumn CreateColumn()
		{
			return new TreeModelViewColumn();
		}
	}
}
