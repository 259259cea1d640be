/*
 * Walks the nodes of a DevExpressTreeControl in depth-first pre-order, starting at Root or after a
 * given node, and yields only nodes the optional Acceptor predicate accepts. Each enumerator keeps
 * only its current node and finds the next or previous one through Parent and Children links. When
 * expandChildren is true, visited nodes are set Expanded, so walking the tree opens it; when it is
 * false, forward walks enter only nodes that are already expanded, and backward walks throw. Reset
 * is not supported, so each traversal needs a new enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraTreeList.Nodes;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public class TreeControlNodeIterator : IEnumerable<IAbstractTreeNode>
  {
    private DevExpressTreeControl myTreeControl;
    private Predicate<IAbstractTreeNode> myAcceptor;
    /// <summary>
    /// True makes each visited node expand so its children are walked; it is also required for
    /// backward walks.
    /// </summary>
    private readonly bool myExpandChildren;

    public DevExpressTreeControl TreeControl { get { return myTreeControl; } }
    public Predicate<IAbstractTreeNode> Acceptor { get { return myAcceptor; } }

    public TreeControlNodeIterator(DevExpressTreeControl treeControl)
      : this(treeControl, null)
    {}

    public TreeControlNodeIterator(DevExpressTreeControl treeControl,
      Predicate<IAbstractTreeNode> acceptor)
      : this(treeControl, acceptor, true)
    {}

    public TreeControlNodeIterator(DevExpressTreeControl treeControl,
      Predicate<IAbstractTreeNode> acceptor, bool expandChildren)
    {
      myTreeControl = treeControl;
      myAcceptor = acceptor;
      myExpandChildren = expandChildren;
    }

    private class TreeControlNodeEnumerator : IEnumerator<IAbstractTreeNode>
    {
      private TreeControlNodeIterator myIterator;
      private IAbstractTreeNode myNode;
      private bool myIsBackwards;
      private readonly bool myReturnCurrent;
      /// <summary>
      /// With returnCurrent, the starting node itself is offered on the first MoveNext.
      /// </summary>
      private bool myIsFirstTime = true;

      public TreeControlNodeEnumerator(TreeControlNodeIterator iterator)
      {
        myIterator = iterator;
      }

      public TreeControlNodeEnumerator(TreeControlNodeIterator iterator, IAbstractTreeNode node)
      {
        myIterator = iterator;
        myNode = node;
      }

      public TreeControlNodeEnumerator(TreeControlNodeIterator iterator, IAbstractTreeNode node, bool isBackwards, bool returnCurrent)
      {
        myIterator = iterator;
        myNode = node;
        myIsBackwards = isBackwards;
        myReturnCurrent = returnCurrent;
      }

      /// <summary>
      /// On the first call with returnCurrent, an accepted start node is yielded without moving.
      /// Otherwise it steps repeatedly, skipping nodes the acceptor rejects, until one is accepted
      /// or the walk ends.
      /// </summary>
      public bool MoveNext()
      {
        if (myReturnCurrent)
        {
          if (myIsFirstTime)
          {
            if (myIterator.Acceptor == null || myIterator.Acceptor(myNode))
            {
              myIsFirstTime = false;
              return true;
            }
          }
          myIsFirstTime = false;
        }
        while (myIsBackwards ? MovePrevInternal() : MoveNextInternal())
        {
          if (myIterator.Acceptor == null || myIterator.Acceptor(myNode))
            return true;
        }
        return false;
      }

      bool IEnumerator.MoveNext()
      {
        return MoveNext();
      }

      public void Reset()
      {
        throw new NotSupportedException();
      }

      public IAbstractTreeNode Current
      {
        get { return myNode; }
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      /// <summary>
      /// The pre-order predecessor is the deepest last descendant of the previous sibling, or the
      /// parent for a first child. For Root→A(A1,A2),B, the predecessor of B is A2 and of A is
      /// Root. At Root there is no parent, so it returns false; from a null start it goes to Root's
      /// deepest last descendant.
      /// </summary>
      private bool MovePrevInternal()
      {
        if (!myIterator.myExpandChildren)
          throw new NotSupportedException();

        IAbstractTreeNode previous = null;
        if (myNode == null)
        {
          previous = myIterator.TreeControl.Root;
        }
        else
        {
          IAbstractTreeNode parent = myNode.Parent;
          if (parent == null)
            return false;
          parent.Expanded = true;

          IEnumerator<IAbstractTreeNode> parentChildren = parent.Children.GetEnumerator();
          // Finds the preceding sibling by a linear scan with reference comparison.
          while (parentChildren.MoveNext())
          {
            if (parentChildren.Current == myNode)
              break;
            previous = parentChildren.Current;
          }
          if (previous == null)
          {
            myNode = parent;
            return true;              
          }
        }

        previous.Expanded = true;
        while (previous.Children.Any())
        {
          previous = previous.Children.Last();  
          previous.Expanded = true;
        }

        myNode = previous;
        return true;
      }
      
      /// <summary>
      /// The successor is the first child of an expanded node, or else the next sibling of the
      /// nearest node on the path upward that has one. In the example tree, after A2 it climbs to A
      /// and returns B. A null start yields Root itself as the first node.
      /// </summary>
      private bool MoveNextInternal()
      {
        if (myNode == null)
        {
          myNode = myIterator.TreeControl.Root;
          return (myNode != null);
        }
        if (myIterator.myExpandChildren)
          myNode.Expanded = true;
        if (myNode.Expanded)
        {
          IEnumerable<IAbstractTreeNode> children = myNode.Children;
          IAbstractTreeNode firstChild = children.FirstOrDefault();
          if (firstChild != null)
          {
            myNode = firstChild;
            return true;
          }
        }
        IAbstractTreeNode current = myNode;
        IAbstractTreeNode parent = myNode.Parent;
        while (parent != null)
        {
          IEnumerator<IAbstractTreeNode> siblings = parent.Children.GetEnumerator();
          while (siblings.MoveNext())
          {
            if (siblings.Current == current)
            {
              if (siblings.MoveNext())
              {
                myNode = siblings.Current;
                return true;
              }
              break;
            }
          }

          current = parent;
          parent = current.Parent;
        }
        return false;
      }

      public void Dispose()
      {
      }
    }

    /// <summary>
    /// Traversal starts after node, which is not yielded; null starts at Root.
    /// </summary>
    public IEnumerator<IAbstractTreeNode> GetEnumerator(IAbstractTreeNode node)
    {
      return new TreeControlNodeEnumerator(this, node);
    }

    public IEnumerator<IAbstractTreeNode> GetEnumerator(IAbstractTreeNode node, bool isBackwards, bool returnCurrent)
    {
      return new TreeControlNodeEnumerator(this, node, isBackwards, returnCurrent);
    }

    public IEnumerator<IAbstractTreeNode> GetEnumerator()
    {
      return new TreeControlNodeEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
