/*
 * A column type with no behavior of its own; the column collection creates every column as one of
 * these.
 */
using DevExpress.XtraTreeList.Columns;

namespace JetBrains.UI.TreeView
{
	public class TreeModelViewColumn : TreeListColumn
	{
		public TreeModelViewColumn()
		{
		}
	}
}
