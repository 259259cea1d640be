/*
 * Enumerates a TreeModelView's nodes in pre-order, forward or backward, yielding only the nodes
 * that pass an optional predicate. GetEnumerator picks an enumerator and a start node. Each
 * enumerator steps from its current node to the next candidate through the iterator's virtual
 * HasChildren, EnsureChildren and GetLastChild hooks, which build lazily created children as the
 * walk reaches them. A null predicate accepts every node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DevExpress.Utils;

namespace JetBrains.UI.TreeView
{
	public class TreeModelViewNodeIterator : IEnumerable<TreeModelViewNode>
	{
		public TreeModelView ModelView
		{
			get { return myModelView; }
		}

		public TreeModelViewNodeIterator(
				TreeModelView modelView,
				Predicate<TreeModelViewNode> predicate,
				IterationDirection direction,
				TreeModelViewNode startNode)
		{
			myModelView = modelView;
			myPredicate = predicate;
			myDirection = direction;
			myStartNode = startNode;
		}

		public IEnumerator<TreeModelViewNode> GetEnumerator()
		{
			switch (myDirection)
			{
				case IterationDirection.Backwards:
					// With no start node, the backward walk begins at the deepest last descendant
					// of the last root, which is the final node in pre-order.
					return myStartNode == null
								 ? new TreeViewBackwardEnumerator(this, GetLastChild((TreeModelViewNode) myModelView.Nodes.LastNode))
								 : new TreeViewBackwardEnumerator(this, myStartNode);

				// Forward, and any other direction value, starts at the given node or otherwise at
				// the first root.
				default:
					return myStartNode == null
								 ? new TreeViewForwardEnumerator(this)
								 : new TreeViewForwardEnumerator(this, myStartNode);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		protected virtual void EnsureChildren(TreeModelViewNode node)
		{
			node.TreeModelView.EnsureChildren(node);
		}

		protected virtual bool HasChildren(TreeModelViewNode node)
		{
			return node.HasChildren;
		}

		/// <summary>
		/// Descends through last children, building each level, until it reaches a node without
		/// children; e.g. root R whose last child B has last child C gives C.
		/// </summary>
		protected virtual TreeModelViewNode GetLastChild(TreeModelViewNode node)
		{
			while (node != null && HasChildren(node))
			{
				EnsureChildren(node);
				node = (TreeModelViewNode) node.Nodes.LastNode;
			}
			return node;
		}

		public enum IterationDirection
		{
			Backwards,
			Forward
		}

		private abstract class TreeViewNodeEnumerator : IEnumerator<TreeModelViewNode>
		{
			protected TreeViewNodeEnumerator(TreeModelViewNodeIterator iterator, TreeModelViewNode startNode)
			{
				myIterator = iterator;
				myInitialNode = startNode;
			}

			protected TreeModelViewNodeIterator Iterator { get { return myIterator; } }
			protected TreeModelViewNode InitialNode { get { return myInitialNode; } }

			#region IEnumerator<TreeViewNode> Members

			public TreeModelViewNode Current
			{
				get { return myCurrent; }
			}

			Object IEnumerator.Current
			{
				get { return Current; }
			}

			public void Dispose()
			{
			}

			/// <summary>
			/// The first call takes the initial node and returns it if accepted; otherwise, and on
			/// later calls, it steps through candidates until one is accepted. At the end Current
			/// becomes null, so a further call begins again from the initial node.
			/// </summary>
			public bool MoveNext()
			{
				if (Current == null)
				{
					SetCurrent(InitialNode);
					if (Current == null)
						return false;
					if (Accepted(Current))
						return true;
				}

				for (TreeModelViewNode candidate = GetNextCandidate(Current); candidate != null; candidate = GetNextCandidate(candidate))
					if (Accepted(candidate))
					{
						SetCurrent(candidate);
						return true;
					}

				SetCurrent(null);
				return false;
			}

			/// <summary>
			/// Current is set to the initial node itself, so the next MoveNext steps past it
			/// without yielding it.
			/// </summary>
			public void Reset()
			{
				myCurrent = myInitialNode;
			}

			#endregion

			protected abstract TreeModelViewNode GetNextCandidate(TreeModelViewNode node);

			protected bool Accepted(TreeModelViewNode node)
			{
				return Iterator.myPredicate == null || Iterator.myPredicate(node);
			}

			protected void SetCurrent(TreeModelViewNode node)
			{
				myCurrent = node;
			}

			readonly TreeModelViewNodeIterator myIterator;
			readonly TreeModelViewNode myInitialNode;
			TreeModelViewNode myCurrent;
		}

		class TreeViewForwardEnumerator : TreeViewNodeEnumerator
		{
			public TreeViewForwardEnumerator(TreeModelViewNodeIterator iterator, TreeModelViewNode startNode)
				: base(iterator, startNode ?? (TreeModelViewNode) iterator.myModelView.Nodes.FirstNode)
			{
			}

			public TreeViewForwardEnumerator(TreeModelViewNodeIterator iterator)
				: this(iterator, null)
			{
			}

			/// <summary>
			/// Pre-order step: go to the first child if there is one; otherwise climb until an
			/// ancestor has a next sibling and return that sibling. Returns null after the last
			/// node.
			/// </summary>
			protected override TreeModelViewNode GetNextCandidate(TreeModelViewNode node)
			{
				if (Iterator.HasChildren(node))
				{
					Iterator.EnsureChildren(node);
					return (TreeModelViewNode) node.Nodes.FirstNode;
				}
				while (node != null && node.NextNode == null)
					node = (TreeModelViewNode) node.ParentNode;
				return node != null ? (TreeModelViewNode) node.NextNode : null;
			}
		}

		class TreeViewBackwardEnumerator : TreeViewNodeEnumerator
		{
			public TreeViewBackwardEnumerator(TreeModelViewNodeIterator iterator, TreeModelViewNode startNode)
				: base(iterator, startNode)
			{
			}

			protected override TreeModelViewNode GetNextCandidate(TreeModelViewNode node)
			{
				// Reverse pre-order step: the previous sibling's deepest last descendant if it has
				// children, the previous sibling itself if it has none, otherwise the parent.
				// Returns null after a root that has no previous sibling.
				return node.PrevNode != null ? Iterator.HasChildren((TreeModelViewNode)node.PrevNode) ? Iterator.GetLastChild((TreeModelViewNode)node.PrevNode) : (TreeModelViewNode)node.PrevNode : (TreeModelViewNode)node.ParentNode;
			}
		}

		readonly TreeModelView myModelView;
		/// <summary>
		/// Null means every node is accepted.
		/// </summary>
		readonly Predicate<TreeModelViewNode> myPredicate;
		readonly IterationDirection myDirection;
		readonly TreeModelViewNode myStartNode;
	}
}
