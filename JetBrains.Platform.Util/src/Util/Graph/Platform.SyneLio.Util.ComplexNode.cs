/*
 * Wraps a set of base-graph nodes as one node. Equality and hashing depend only on which nodes the
 * set holds, not their order, so equal groups match as keys in hashed collections. The constructor
 * keeps the caller's set by reference, so changing that set later changes this node's equality and
 * hash.
 */
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util.Graph
{
    /// <summary>
    /// Complex node at factorized graph represents a composition of several nodes of a basic graph.
    /// </summary>
    public class ComplexNode<T>
    {
        private readonly JetHashSet<T> myCompositeNodes;

        public ComplexNode(JetHashSet<T> compositeNodes)
        {
            myCompositeNodes = compositeNodes;
        }

        public IEnumerable<T> Constituents
        {
            get { return myCompositeNodes; }
        }

        public bool IsComposite
        {
            // A node with exactly one constituent counts as simple, and so does an empty set.
            get { return myCompositeNodes.Count > 1; }
        }

        public T SingleNode
        {
            // A composite gives default(T), such as null for reference types; for an empty set
            // First throws InvalidOperationException.
            get { return IsComposite ? default(T) : myCompositeNodes.First(); }
        }

        public object Element
        {
            // A simple node gives its lone base node, so callers can treat it like the original
            // node, while a composite gives itself.
            get { return IsComposite ? (object)this : myCompositeNodes.First(); }
        }

        public override bool Equals(object obj)
        {
            // The exact type check means an instance of a subclass never equals a ComplexNode<T>.
            if (obj == null || obj.GetType() != typeof (ComplexNode<T>))
                return false;
            var complexNode = (ComplexNode<T>) obj;
            JetHashSet<T> otherCompositeNodes = complexNode.myCompositeNodes;
            if (myCompositeNodes.Count != otherCompositeNodes.Count)
                return false;
            foreach (T t in myCompositeNodes)
            {
                if (!otherCompositeNodes.Contains(t))
                    return false;
            }
            foreach (T t in otherCompositeNodes)
            {
                if (!myCompositeNodes.Contains(t))
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int count = 0;
            foreach (T compositeNode in myCompositeNodes)
            {
                // Summing is order-independent, which matches Equals; hashes 1 and 2 give 29 + 58
                // = 87.
                count += compositeNode.GetHashCode()*29;
            }
            return count;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = null;
            foreach (T compositeNode in myCompositeNodes)
            {
                if (sb == null) sb = new System.Text.StringBuilder();
                else sb.Append(", ");
                sb.Append(compositeNode);
            }
            // For an empty set sb stays null, which string.Format prints as empty text, giving
            // "ComplexNode()".
            return string.Format("ComplexNode({0})", sb);
        }
    }
}
