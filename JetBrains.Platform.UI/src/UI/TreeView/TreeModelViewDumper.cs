/*
 * Renders a TreeModelView as text, one line per node in depth-first order. Each line shows the
 * node's level, a focus mark, indentation and the node's cell texts joined by commas. Children are
 * built through EnsureChildren before the recursion, so nodes the view has not created yet still
 * appear in the dump.
 */
using System;
using System.Text;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.CommonControls;
using JetBrains.UI.RichText;

namespace JetBrains.UI.TreeView
{
	public static class TreeModelViewDumper
	{
		public static string ViewToString(TreeModelView modelView)
		{
			return NodesToString(modelView, modelView.Nodes);
		}

		static string NodesToString(TreeModelView modelView, TreeListNodes nodes)
		{
			StringBuilder sb = new StringBuilder();
			foreach (TreeModelViewNode node in nodes)
			{
				int level = node.Level;
				// Arguments are {0} indentation, {1} level and {2} focus mark; e.g. a focused node
				// at level 2 writes "(2)#", a space, then four spaces of indentation.
				sb.AppendFormat("({1}){2} {0}", new String(' ', level * 2), level, (node.Focused ? "#" : " "));
				sb.Append(NodeToString(node));
				sb.AppendLine();
				if (node.HasChildren)
				{
					// Child view nodes may not exist yet, so they are created before the recursion
					// reads them.
					modelView.EnsureChildren(node);
					sb.Append(NodesToString(modelView, node.Nodes));
				}
			}
			return sb.ToString();
		}

		public static string NodeToString(TreeModelViewNode viewNode)
		{
			StringBuilder sb = new StringBuilder();
			bool first = true;
			foreach (TreeModelViewColumn column in viewNode.TreeModelView.Columns)
			{
				object value = viewNode.GetCellValue(column);
				RichText.RichText text = value as RichText.RichText;
				RichTextBlock textBlock = value as RichTextBlock;
				IPresentableItem item = value as IPresentableItem;
				// Presentable items are tested first; a cell of any other type is skipped with no
				// separator, and first stays true until some cell is written.
				if (item != null)
					sb.Append((first ? "" : ", ") + PresentableItemDumper.PresentableItemToString(item));
				else if (text != null)
					sb.Append((first ? "" : ", ") + text.Text);
				else if (textBlock != null)
					sb.Append((first ? "" : ", ") + textBlock.Text);
				else
					continue;
				first = false;
			}
			return sb.ToString();
		}
	}
}
