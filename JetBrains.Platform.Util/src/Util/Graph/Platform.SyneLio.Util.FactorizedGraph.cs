/*
 * Views a directed graph through groups of its nodes. The constructor maps each original node to
 * the group that holds it. Outgoing and Incoming walk the arcs of every constituent in the
 * original graph and translate each neighbour through that map. IsValid reports whether the groups
 * cover the original nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace JetBrains.Util.Graph
{
    [StructLayout(LayoutKind.Auto)]
    public struct FactorizedGraph<T> : IDirectedGraph<ComplexNode<T>>
    {
        private readonly IDirectedGraph<T> myOriginal;
        private readonly JetHashSet<ComplexNode<T>> myComplexNodes;
        private readonly Dictionary<T, ComplexNode<T>> myNodesFactorization; 

        public FactorizedGraph(IDirectedGraph<T> original, JetHashSet<ComplexNode<T>> newNodes)
        {
            myOriginal = original;
            myComplexNodes = newNodes;
            myNodesFactorization = new Dictionary<T, ComplexNode<T>>();
            foreach (var complexNode in newNodes)
                foreach (T constituent in complexNode.Constituents)
                {
                    // If a base node appears in two groups, the group enumerated later wins.
                    myNodesFactorization[constituent] = complexNode;
                }
        }

        public bool IsValid()
        {
            IEnumerable<T> initialNodes = myOriginal.Nodes;
            var factorizedNodes = myNodesFactorization.Keys;
            // Equal counts plus every original node being a key mean the mapped nodes are exactly
            // the original ones, provided Nodes lists each node once.
            if (initialNodes.Count() != factorizedNodes.Count) return false;
            foreach (T initialNode in initialNodes)
            {
                if (!myNodesFactorization.ContainsKey(initialNode))
                    return false;
            }
            return true;
        }
        public IEnumerable<ComplexNode<T>> Nodes
        {
            get { return myComplexNodes; }
        }
        public IEnumerable<ComplexNode<T>> Outgoing(ComplexNode<T> complexNode)
        {
            foreach (T constituent in complexNode.Constituents)
            {
                foreach (T arc in myOriginal.Outgoing(constituent))
                {
                    // An arc inside a group yields that group itself, and several arcs into one
                    // group yield it repeatedly. A neighbour with no group throws
                    // KeyNotFoundException.
                    yield return myNodesFactorization[arc];
                }
            }
        }

        public IEnumerable<ComplexNode<T>> Incoming(ComplexNode<T> complexNode)
        {
            foreach (T constituent in complexNode.Constituents)
            {
                foreach (T arc in myOriginal.Incoming(constituent))
                {
                    // Incoming follows the same rules as Outgoing, looking at arcs in the reverse
                    // direction.
                    yield return myNodesFactorization[arc];
                }
            }
        }
    }
}
