using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util.Collections.JetBinaryTree
{
  /// <summary> Used for all unexpected exceptions in red-black tree </summary>
  public class JetBinaryTreeException : Exception
  {
    public JetBinaryTreeException(string message) : base(message) {}
  }

  /// <summary>
  /// Implements enumeration on <see cref="JetBinaryTree{TKeyType,TDataType}"/>
  /// </summary>
  /// <typeparam name="TKeyType">Element's key type</typeparam>
  /// <typeparam name="TDataType">Element's value type</typeparam>
  public class JetBinaryTreeEnumerator<TKeyType, TDataType>
  {
    /// <summary>
    /// In-order traversal state: the stack holds the path of nodes still to visit, with the next
    /// node on top.
    /// </summary>
    private readonly bool myAscending;
    private readonly JetBinaryTreeNode<TKeyType, TDataType> mySentinelNode;
    private readonly Stack<JetBinaryTreeNode<TKeyType, TDataType>> myStack;

    /// <summary>
    /// Creates tree enumerator
    /// </summary>
    /// <param name="node">Entry node</param>
    /// <param name="ascending">Direction of enumeration</param>
    /// <param name="sentinelNode">External node</param>
    public JetBinaryTreeEnumerator(JetBinaryTreeNode<TKeyType, TDataType> node, bool ascending, JetBinaryTreeNode<TKeyType, TDataType> sentinelNode)
    {
      myStack = new Stack<JetBinaryTreeNode<TKeyType, TDataType>>();
      myAscending = ascending;
      mySentinelNode = sentinelNode;
      InsertNewNode(node);
    }

    /// <summary>
    /// Key of current pair
    /// </summary>
    public TKeyType Key { get; set; }

    /// <summary>
    /// Value of current pair
    /// </summary>
    public TDataType Value { get; set; }

    /// <summary>
    /// Current node
    /// </summary>
    public JetBinaryTreeNode<TKeyType, TDataType> Node { get; set; }

    /// <summary>
    /// Pushes the chain from node down its leftmost (ascending) or rightmost (descending) edge, so
    /// the top of the stack is the smallest or largest key of that subtree.
    /// </summary>
    private void InsertNewNode(JetBinaryTreeNode<TKeyType, TDataType> node)
    {
      if (myAscending)
        for (; node != mySentinelNode; node = node.Left)
          myStack.Push(node);
      else
        while (node != mySentinelNode)
        {
          myStack.Push(node);
          node = node.Right;
        }
    }

    /// <summary>
    /// Gets next element in tree
    /// </summary>
    /// <exception cref="JetBinaryTreeException"/>
    public TDataType NextElement()
    {
      if (myStack.Count == 0)
        throw new JetBinaryTreeException("No elements");
      // The top of the stack is the node returned by this call; the stack is then advanced to its
      // successor before returning.
      var peek = myStack.Peek();

      if (myAscending)
      {
        if (peek.Right == mySentinelNode)
        {
          // With no right subtree, pops every ancestor whose right child is the node just
          // finished, since those subtrees are fully visited; e.g. after the largest leaf of a
          // left subtree the stack unwinds to the next greater ancestor.
          for (var desiredNode = myStack.Pop(); HasMoreElements() && myStack.Peek().Right == desiredNode; desiredNode = myStack.Pop())
          {
          }
        }
        else
          for (var treeNode = peek.Right; treeNode != mySentinelNode; treeNode = treeNode.Left)
            myStack.Push(treeNode);
      }
      else
      {
        // Mirror of the ascending step, swapping Left and Right for descending order.
        if (peek.Left == mySentinelNode)
          for (var desiredNode = myStack.Pop(); HasMoreElements() && myStack.Peek().Left == desiredNode; desiredNode = myStack.Pop())
          {
          }
        else
          for (var treeNode = peek.Left; treeNode != mySentinelNode; treeNode = treeNode.Right)
            myStack.Push(treeNode);
      }

      // Key, Value and Node are set only by NextElement and keep the last returned node until the
      // next call.
      Value = peek.Data;
      Key = peek.Key;
      Node = peek;

      return peek.Data;
    }

    /// <summary>
    /// Checks if there are more elements in tree
    /// </summary>
    /// <returns>True if there are more elements in tree</returns>
    public bool HasMoreElements()
    {
      return myStack.Count > 0;
    }

    public bool MoveNext()
    {
      if (HasMoreElements())
      {
        NextElement();
        return true;
      }
      return false;
    }
  }

  /// <summary>
  /// Structure used to store elements in nodes in red-black tree
  /// </summary>
  /// <typeparam name="TKeyType">Node's key type</typeparam>
  /// <typeparam name="TDataType">Node's value type</typeparam>
  public class JetBinaryTreeNode<TKeyType, TDataType>
  {
    /// <summary>
    /// Constructs new node
    /// </summary>
    public JetBinaryTreeNode()
    {
      // New nodes start red so an insertion does not change any black height before rebalancing.
      Color = NodeColor.Red;
      Left = null;
      Right = null;
      Parent = null;
    }

    /// <summary>Node's color</summary>
    public NodeColor Color { get; set; }

    /// <summary>Pointer in node to the left child</summary>
    public JetBinaryTreeNode<TKeyType, TDataType> Left { get; set; }

    /// <summary>Pointer in node to the right child</summary>
    public JetBinaryTreeNode<TKeyType, TDataType> Right { get; set; }

    /// <summary>Pointer in node to this node's parent</summary>
    public JetBinaryTreeNode<TKeyType, TDataType> Parent { get; set; }

    public TKeyType Key { get; set; }

    /// <summary>Node's data</summary>
    public TDataType Data { get; set; }
  }

  /// <summary>Implements thread-unsafe red-black trees. </summary>
  [JetBrains.Annotations.ThreadUnsafe]
  public class JetBinaryTree<TKeyType, TDataType> : IEnumerable<Pair<TKeyType, TDataType>>, ICloneable<JetBinaryTree<TKeyType, TDataType>>
  {
    private readonly IComparer<TKeyType> myComparer;
    private JetBinaryTreeNode<TKeyType, TDataType> myJetBinaryTreeTree;
    private int myCount;
    private readonly JetBinaryTreeNode<TKeyType, TDataType> mySentinelNode;
    private JetBinaryTreeNode<TKeyType, TDataType> myLastNodeFound;
     

    /// <summary>Constructs new thread-unsafe red-black trees.</summary>
    public JetBinaryTree(IComparer<TKeyType> comparer = null)
    {
      myComparer = comparer ?? Comparer<TKeyType>.Default;

      myCount = 0;

      // A single shared black sentinel stands for every leaf, so colour checks on missing children
      // read black without null tests.
      mySentinelNode = new JetBinaryTreeNode<TKeyType, TDataType>{Left = null, Right = null, Parent = null, Color = NodeColor.Black};
      myJetBinaryTreeTree = mySentinelNode;
      // myLastNodeFound caches the node touched by the last lookup or insert so Remove can skip a
      // search; the sentinel means no cache.
      myLastNodeFound = mySentinelNode;
  }
  
    /// <summary>
    /// Instantiates new copy of tree
    /// </summary>
    /// <param name="copyFrom">Copies element from this tree</param>
    protected JetBinaryTree(JetBinaryTree<TKeyType, TDataType> copyFrom) : this(copyFrom.myComparer)
    {
      myCount = copyFrom.myCount;
      // Nodes are copied recursively with the new tree's own sentinel, so the two trees share keys
      // and data but no nodes; colours are copied from the source nodes.
      myJetBinaryTreeTree = copyFrom.CloneNode(copyFrom.myJetBinaryTreeTree, this, null);
    }

    /// <summary>
    /// Count of elements in tree
    /// </summary>
    public int Size { get { return myCount; } }

    #region JetBinaryTree functions
    /// <summary>Removes all elements from tree</summary>
    public void Clear()
    {
      // Drops the root, resets the count and clears the cached node.
      myJetBinaryTreeTree = mySentinelNode;
      myCount = 0;
      myLastNodeFound = mySentinelNode;
    }

    /// <summary> Determines whether the red-black tree is empty. </summary>
    /// <returns>True if tree is empty</returns>
    public bool IsEmpty()
    {
      return (null == myJetBinaryTreeTree || myCount == 0);
    }

    /// <exception cref="JetBinaryTreeException">myJetBinaryTreeTree is null</exception>
    public void RemoveMin()
    {
      if (null == myJetBinaryTreeTree)
        throw new JetBinaryTreeException("myJetBinaryTreeTree is null");
      // Finding the minimum caches its node, so the Remove that follows matches the cache and
      // deletes it without a second search.
      Remove(GetMinKey());
    }

    /// <exception cref="JetBinaryTreeException">myJetBinaryTreeTree is null</exception>
    public void RemoveMax()
    {
      if (null == myJetBinaryTreeTree)
        throw new JetBinaryTreeException("myJetBinaryTreeTree is null");
      Remove(GetMaxKey());
    }

    /// <summary>
    /// Retrieves the key of the element with the smallest key stored in the tree 
    /// </summary>
    /// <returns>Smallest key in the tree.</returns>
    /// <exception cref="JetBinaryTreeException">Tree is empty</exception>
    public TKeyType GetMinKey()
    {
      return GetMinNode().Key;
    }

    private JetBinaryTreeNode<TKeyType, TDataType> GetMinNode()
    {
      var node = myJetBinaryTreeTree;
      if (node == null || node == mySentinelNode)
        throw new JetBinaryTreeException("Tree is empty");

      while (node.Left != mySentinelNode)
        node = node.Left;
      myLastNodeFound = node;
      return node;
    }

    /// <summary>
    /// Retrieves the key of the element with the largest key stored in the tree
    /// </summary>
    /// <returns>Largest key in the tree.</returns>
    /// <exception cref="JetBinaryTreeException">Tree is empty</exception>
    public TKeyType GetMaxKey()
    {
      return GetMaxNode().Key;
    }

    public JetBinaryTreeNode<TKeyType, TDataType> GetMaxNode()
    {
      var node = myJetBinaryTreeTree;
      if (node == null || node == mySentinelNode)
        throw new JetBinaryTreeException("Tree is empty");

      while (node.Right != mySentinelNode)
        node = node.Right;
      myLastNodeFound = node;
      return node;
    }

    /// <summary>
    /// Retrieves the element with the smallest key stored in the tree 
    /// </summary>
    /// <returns>Element with the smallest key in the tree.</returns>
    /// <exception cref="JetBinaryTreeException">Tree is empty</exception>
    public TDataType GetMinValue()
    {
      return GetMinNode().Data;
    }

    /// <summary>Retrieves the element with the largest key stored in the tree</summary>
    /// <returns>Element with the largest key in the tree.</returns>
    /// <exception cref="JetBinaryTreeException">Tree is empty</exception>
    public TDataType GetMaxValue()
    {
      return GetMaxNode().Data;
    }

    /// <summary>Returns the node with the specified key.</summary>
    /// <exception cref="JetBinaryTreeException">Key is not found in tree</exception>
    public JetBinaryTreeNode<TKeyType, TDataType> GetNode(TKeyType key)
    {
      var jetBinaryTreeNode = myJetBinaryTreeTree;
      while (jetBinaryTreeNode != mySentinelNode)
      {
        // Only the tree comparer is used; FindData can take a different comparer but GetNode
        // cannot.
        var cNum = myComparer.Compare(key, jetBinaryTreeNode.Key);
        if (cNum == 0)
        {
          myLastNodeFound = jetBinaryTreeNode;
          return jetBinaryTreeNode;
        }
        jetBinaryTreeNode = cNum < 0 ? jetBinaryTreeNode.Left : jetBinaryTreeNode.Right;
      }

      throw new JetBinaryTreeException(string.Format("Key {0} not found in tree", key));
    }

    public TDataType GetData(TKeyType key)
    {
      return GetNode(key).Data;
    }

    /// <summary>
    /// Recursive in-order walk where the callback decides per node whether to descend left, yield
    /// this node, or descend right; results come out in ascending key order.
    /// </summary>
    private IEnumerable<TDataType> IterateTree(Func<TKeyType, AdvancedMatchingResults> comparer, JetBinaryTreeNode<TKeyType, TDataType> treeNode)
    {
      if (treeNode != mySentinelNode)
      {
        var action = comparer(treeNode.Key);

        if ((action & AdvancedMatchingResults.VisitLeft) == AdvancedMatchingResults.VisitLeft && treeNode.Left != mySentinelNode)
          foreach (var jetBinaryTreeNode in IterateTree(comparer, treeNode.Left))
            yield return jetBinaryTreeNode;

        if ((action & AdvancedMatchingResults.Match) == AdvancedMatchingResults.Match)
          yield return treeNode.Data;

        if ((action & AdvancedMatchingResults.VisitRight) == AdvancedMatchingResults.VisitRight && treeNode.Right != mySentinelNode)
          foreach (var jetBinaryTreeNode in IterateTree(comparer, treeNode.Right))
            yield return jetBinaryTreeNode;
      }
    }

    public IEnumerable<TDataType> FindData(Func<TKeyType, AdvancedMatchingResults> comparer)
    {
      return IterateTree(comparer, myJetBinaryTreeTree);
    }

    /// <summary> Returns first, last or desired element data corresponded to requested find strategy</summary>
    /// <param name="key">Key we are EXPECTING to find</param>
    /// <param name="strategy">Find strategy to apply. Default is <see cref="FindStrategy.Exactly"/></param>
    /// <param name="defaultData">Default data to return in case of not found</param>
    /// <param name="comparer">Comparer for searching. Comparer specified in constructor is used by default</param>
    public TDataType FindData(TKeyType key, FindStrategy strategy = FindStrategy.Exactly, TDataType defaultData = default(TDataType), IComparer<TKeyType> comparer = null)
    {
      comparer = comparer ?? myComparer;

      var res = FindData(value =>
      {
        var cNum = comparer.Compare(key, value);
        if (cNum < 0)
          return AdvancedMatchingResults.VisitLeft | (strategy == FindStrategy.NearestAbove ? AdvancedMatchingResults.Match : AdvancedMatchingResults.NoAction);
        if (cNum == 0)
          return AdvancedMatchingResults.Match;
        if (cNum > 0)
          return AdvancedMatchingResults.VisitRight | (strategy == FindStrategy.NearestBelow ? AdvancedMatchingResults.Match : AdvancedMatchingResults.NoAction);
        return AdvancedMatchingResults.NoAction;
      }).DefaultIfEmpty(defaultData);

      switch (strategy)
      {
        case FindStrategy.NearestBelow:
          // Candidates arrive in ascending order, so the last one below the key is the nearest;
          // e.g. keys 10, 20, 30 with key 25 give 10 and 20, returning 20.
          return res.Last();

        case FindStrategy.NearestAbove:
          // The first candidate above is the smallest greater key; an exact match is also included
          // and is returned when present.
          return res.First();

        case FindStrategy.Exactly:
          // With unique keys at most one exact match exists; DefaultIfEmpty makes the miss return
          // defaultData instead of throwing.
          return res.Single();
      }

      return defaultData;
    }

    /// <summary>Replaces element by key olKey to newKey and data newData. The new element must have same comparison result as replaced the otherwise
    /// the tree gets messed up!!!</summary>
    public void InplaceReplace([NotNull] TKeyType oldKey, [NotNull] TKeyType newKey, [NotNull] TDataType newData)
    {
      var currentNode = GetNode(oldKey);
      // The node stays in place, so the new key must sort between the same neighbours as the old
      // one or later searches go wrong.
      currentNode.Key = newKey;
      currentNode.Data = newData;
    }

    /// <summary>
    /// Add new pair of key and element values to the tree
    /// </summary>
    /// <exception cref="JetBinaryTreeException">The same key already exists in tree</exception> 
    public void Add([NotNull] TKeyType key, [NotNull] TDataType data)
    {
      var compareR = 0;
      JetBinaryTreeNode<TKeyType, TDataType> parent = null;
      // Descends to the sentinel below the insertion point, remembering the last real node as
      // parent and the final comparison as the side.
      for (var node = myJetBinaryTreeTree; node != mySentinelNode;)
      {
        parent = node;
        compareR = myComparer.Compare(key, node.Key);
        if (compareR == 0)
          throw new JetBinaryTreeException("The same key already exists in tree");
        node = compareR > 0 ? node.Right : node.Left;
      }

      // A new node gets sentinel children and is red, which RestoreAfterInsert relies on.
      var treeNode = new JetBinaryTreeNode<TKeyType, TDataType> {Key = key, Data = data, Left = mySentinelNode, Right = mySentinelNode, Parent = parent};
      if (parent != null)
      {
        if (compareR > 0)
          treeNode.Parent.Right = treeNode;
        else
          treeNode.Parent.Left = treeNode;
      }
      else
      {
        myJetBinaryTreeTree = treeNode;
      }
      // Rebalancing may rotate the new node down, but myLastNodeFound still points to the same
      // node object, so a following Remove finds it.
      RestoreAfterInsert(treeNode);
      myLastNodeFound = treeNode;
      myCount++;
    }

    /// <summary>
    /// Makes standard left tree rotation in red-black tree
    /// </summary>
    protected void RotateLeft(JetBinaryTreeNode<TKeyType, TDataType> x)
    {
      // Lifts x's right child y into x's place; x becomes y's left child and y's old left subtree
      // becomes x's right.
      var y = x.Right;
      x.Right = y.Left;
      if (y.Left != mySentinelNode)
        y.Left.Parent = x;
      // The sentinel is shared by all leaves, so its Parent is never overwritten by rotations.
      if (y != mySentinelNode)
        y.Parent = x.Parent;
      if (x.Parent != null)
      {
        if (x == x.Parent.Left)
          x.Parent.Left = y;
        else
          x.Parent.Right = y;
      }
      else
        myJetBinaryTreeTree = y;
      y.Left = x;
      if (x != mySentinelNode)
        x.Parent = y;
    }

    /// <summary>
    /// Makes standard right tree rotation in red-black tree
    /// </summary>
    protected void RotateRight(JetBinaryTreeNode<TKeyType, TDataType> x)
    {
      // Mirror of RotateLeft: lifts x's left child into x's place.
      var y = x.Left;
      x.Left = y.Right;
      if (y.Right != mySentinelNode)
        y.Right.Parent = x;
      if (y != mySentinelNode)
        y.Parent = x.Parent;
      if (x.Parent != null)
      {
        if (x == x.Parent.Right)
          x.Parent.Right = y;
        else
          x.Parent.Left = y;
      }
      else
        myJetBinaryTreeTree = y;
      y.Right = x;
      if (x != mySentinelNode)
        x.Parent = y;
    }

    /// <summary>
    /// Deletes element (node of pair of key and element value) by key 
    /// </summary>
    public void Remove([NotNull] TKeyType key)
    {
      var compareResult = -1;

      // Remove first tries the cached node so that removal right after a lookup or insert on the
      // same key avoids a new descent.
      if (myLastNodeFound != mySentinelNode)
        compareResult = myComparer.Compare(key, myLastNodeFound.Key);

      JetBinaryTreeNode<TKeyType, TDataType> treeNode;
      if (myLastNodeFound != mySentinelNode && compareResult == 0)
        treeNode = myLastNodeFound;
      else
      {
        for (treeNode = myJetBinaryTreeTree; treeNode != mySentinelNode;)
        {
          compareResult = myComparer.Compare(key, treeNode.Key);
          if (compareResult == 0)
            break;
          treeNode = compareResult < 0 ? treeNode.Left : treeNode.Right;
        }

        // A missing key is ignored silently and leaves the count unchanged.
        if (treeNode == mySentinelNode)
          return;
      }
      Delete(treeNode);
      myCount--;
    }

    #endregion
    #region Enumerator

    /// <summary>
    /// Enumerates tree to return nodes. Allows to invoke two enumerators simultaneously.
    /// Elements can be ordered.
    /// </summary>
    /// <param name="ascending"><b>true</b> if ascending, <b>false</b> if not </param>
    /// <returns>Nodes of the tree. Can be empty</returns>
    public IEnumerable<JetBinaryTreeNode<TKeyType, TDataType>> Nodes (bool ascending = true)
    {
      // Each call builds its own stack, so several enumerations can run side by side; changing the
      // tree during one is not accounted for.
      var enumerator = Elements (ascending);

      while (enumerator.HasMoreElements ())
      {
        enumerator.NextElement ();
        yield return enumerator.Node;
      }
    }

    /// <summary>
    /// Enumerates tree to return pairs of key and element. Allows to invoke two enumerators simultaneously.
    /// Elements can be ordered.
    /// </summary>
    /// <param name="ascending"><b>true</b> if ascending, <b>false</b> if not </param>
    /// <returns> <see cref="Pair"/> of <typeparamref name="TKeyType"/> and <typeparamref name="TDataType"/>. Can be empty</returns> 
    public IEnumerable<Pair<TKeyType, TDataType>> Pairs(bool ascending = true)
    {
      var enumerator = Elements(ascending);

      while (enumerator.HasMoreElements())
      {
        enumerator.NextElement();
        yield return Pair.Of (enumerator.Key, enumerator.Value);
      }
    }

    /// <summary>
    /// Enumerates tree to get alphabetically ascending or descending list of keys. Only one
    /// enumerator can be used simultaneously. 
    /// </summary>
    /// <param name="ascending"><b>true</b> if ascending, <b>false</b> if not </param>
    /// <returns><typeparamref name="TKeyType"/>. Can be empty</returns>
    public IEnumerable<TKeyType> Keys(bool ascending = true)
    {
      var enumerator = Elements(ascending);

      while (enumerator.HasMoreElements())
      {
        enumerator.NextElement();
        yield return enumerator.Key;
      }
    }

    /// <summary>
    /// Enumerates tree to get alphabetically ascending or descending collection of element (data)s. Only one
    /// enumerator can be used simultaneously. 
    /// </summary>
    /// <param name="ascending"><b>true</b> if ascending, <b>false</b> if not </param>
    /// <returns><typeparamref name="TDataType"/>. Can be empty</returns>
    public IEnumerable<TDataType> Values(bool ascending = true)
    {
      var enumerator = Elements(ascending);

      while (enumerator.HasMoreElements())
      {
        enumerator.NextElement();
        yield return enumerator.Value;
      }
    }

    public IEnumerator<Pair<TKeyType, TDataType>> GetEnumerator()
    {
      return Pairs().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    private JetBinaryTreeEnumerator<TKeyType, TDataType> Elements(bool ascending = true)
    {
      return new JetBinaryTreeEnumerator<TKeyType, TDataType>(myJetBinaryTreeTree, ascending, mySentinelNode);
    }

    #endregion
    #region Red-black tree restore

    /// <summary>
    /// Restores red-black tree properties after new element insertion
    /// </summary>
    private void RestoreAfterInsert(JetBinaryTreeNode<TKeyType, TDataType> x)
    {
      // Loops while a red node has a red parent; the parent is then not the root, since the root
      // is kept black, so the grandparent exists.
      while (x != myJetBinaryTreeTree && x.Parent.Color == NodeColor.Red)
      {
        JetBinaryTreeNode<TKeyType, TDataType> y;
        if (x.Parent == x.Parent.Parent.Left)
        {
          y = x.Parent.Parent.Right;
          // The null test never fires for real children, since missing children are the sentinel,
          // which is black and takes the rotation branch.
          if (y != null && y.Color == NodeColor.Red)
          {
            // Red uncle: recolour parent and uncle black and grandparent red, then repeat from the
            // grandparent two levels up.
            x.Parent.Color = NodeColor.Black;
            y.Color = NodeColor.Black;
            x.Parent.Parent.Color = NodeColor.Red;
            x = x.Parent.Parent;
          }
          else
          {
            // Inner child case: rotate it into an outer position first so the single rotation at
            // the grandparent fixes the red-red pair.
            if (x == x.Parent.Right)
            {
              x = x.Parent;
              RotateLeft(x);
            }
            x.Parent.Color = NodeColor.Black;
            x.Parent.Parent.Color = NodeColor.Red;
            RotateRight(x.Parent.Parent);
          }
        }
        else
        {
          y = x.Parent.Parent.Left;
          if (y != null && y.Color == NodeColor.Red)
          {
            x.Parent.Color = NodeColor.Black;
            y.Color = NodeColor.Black;
            x.Parent.Parent.Color = NodeColor.Red;
            x = x.Parent.Parent;
          }
          else
          {
            if (x == x.Parent.Left)
            {
              x = x.Parent;
              RotateRight(x);
            }
            x.Parent.Color = NodeColor.Black;
            x.Parent.Parent.Color = NodeColor.Red;
            RotateLeft(x.Parent.Parent);
          }
        }
      }
      // Recolouring may leave the root red; forcing it black restores the root rule without
      // changing any path's black count difference.
      myJetBinaryTreeTree.Color = NodeColor.Black;
    }

    /// <summary>
    /// Restores red-black tree properties after node deletion
    /// </summary>
    private void RestoreAfterDelete(JetBinaryTreeNode<TKeyType, TDataType> x)
    {
      // x carries an extra black; loop until it reaches the root or a red node that can absorb it.
      while (x != myJetBinaryTreeTree && x.Color == NodeColor.Black)
      {
        JetBinaryTreeNode<TKeyType, TDataType> w;
        if (x == x.Parent.Left)
        {
          w = x.Parent.Right;
          // A red sibling is rotated up so the new sibling is black, reducing to the remaining
          // cases.
          if (w.Color == NodeColor.Red)
          {
            w.Color = NodeColor.Black;
            x.Parent.Color = NodeColor.Red;
            RotateLeft(x.Parent);
            w = x.Parent.Right;
          }
          // Both nephews black: colour the sibling red and push the extra black up to the parent.
          if (w.Left.Color == NodeColor.Black && w.Right.Color == NodeColor.Black)
          {
            w.Color = NodeColor.Red;
            x = x.Parent;
          }
          else
          {
            // Near nephew red and far nephew black: rotate at the sibling so the far nephew
            // becomes red for the final case.
            if (w.Right.Color == NodeColor.Black)
            {
              w.Left.Color = NodeColor.Black;
              w.Color = NodeColor.Red;
              RotateRight(w);
              w = x.Parent.Right;
            }
            w.Color = x.Parent.Color;
            x.Parent.Color = NodeColor.Black;
            w.Right.Color = NodeColor.Black;
            RotateLeft(x.Parent);
            // Final rotation removes the extra black; setting x to the root ends the loop.
            x = myJetBinaryTreeTree;
          }
        }
        else
        {
          w = x.Parent.Left;
          if (w.Color == NodeColor.Red)
          {
            w.Color = NodeColor.Black;
            x.Parent.Color = NodeColor.Red;
            RotateRight(x.Parent);
            w = x.Parent.Left;
          }
          if (w.Right.Color == NodeColor.Black && w.Left.Color == NodeColor.Black)
          {
            w.Color = NodeColor.Red;
            x = x.Parent;
          }
          else
          {
            if (w.Left.Color == NodeColor.Black)
            {
              w.Right.Color = NodeColor.Black;
              w.Color = NodeColor.Red;
              RotateLeft(w);
              w = x.Parent.Left;
            }
            w.Color = x.Parent.Color;
            x.Parent.Color = NodeColor.Black;
            w.Left.Color = NodeColor.Black;
            RotateRight(x.Parent);
            x = myJetBinaryTreeTree;
          }
        }
      }
      // Colouring the final x black absorbs the extra black when x is red, and keeps the root
      // black.
      x.Color = NodeColor.Black;
    }

    /// <summary>
    /// Standard red-black deletion algorythm
    /// </summary>
    private void Delete(JetBinaryTreeNode<TKeyType, TDataType> node)
    {
      JetBinaryTreeNode<TKeyType, TDataType> desiredNode;
      // A node with two children is not unlinked itself; its in-order successor, the leftmost node
      // of the right subtree, which has no left child, is removed instead.
      if (node.Left == mySentinelNode || node.Right == mySentinelNode)
        desiredNode = node;
      else
      {
        desiredNode = node.Right;
        while (desiredNode.Left != mySentinelNode)
          desiredNode = desiredNode.Left;
      }

      // The spliced child may be the sentinel; its Parent is set temporarily so RestoreAfterDelete
      // can climb from it.
      var originalTree = (desiredNode.Left != mySentinelNode) ? desiredNode.Left : desiredNode.Right;
      originalTree.Parent = desiredNode.Parent;

      if (desiredNode.Parent != null)
      {
        if (desiredNode == desiredNode.Parent.Left)
          desiredNode.Parent.Left = originalTree;
        else
          desiredNode.Parent.Right = originalTree;
      }
      else
        myJetBinaryTreeTree = originalTree;

      if (desiredNode != node)
      {
        // The successor's key and data move into the surviving node, so node objects held by
        // callers can end up holding a different key.
        node.Key = desiredNode.Key;
        node.Data = desiredNode.Data;
      }

      // Removing a red node keeps all black heights; only a black removal needs the fix-up.
      if (desiredNode.Color == NodeColor.Black)
        RestoreAfterDelete(originalTree);

      // The cache is cleared because the node it named may have been unlinked or given another
      // key.
      myLastNodeFound = mySentinelNode;
    }
    #endregion
    private JetBinaryTreeNode<TKeyType, TDataType> CloneNode(JetBinaryTreeNode<TKeyType, TDataType> treeNode, JetBinaryTree<TKeyType, TDataType> targetTree, JetBinaryTreeNode<TKeyType, TDataType> targetParent)
    {
      // Sentinel children map to the target tree's sentinel so the copy's leaf checks compare
      // against its own sentinel.
      if (treeNode == mySentinelNode)
        return targetTree.mySentinelNode;
      var node = new JetBinaryTreeNode<TKeyType, TDataType>();
      node.Key = treeNode.Key;
      node.Data = treeNode.Data;
      node.Color = treeNode.Color;
      node.Left = CloneNode(treeNode.Left, targetTree, node);
      node.Right = CloneNode(treeNode.Right, targetTree, node);
      node.Parent = targetParent;
      return node;
    }

    public JetBinaryTree<TKeyType, TDataType> Clone()
    {
      return new JetBinaryTree<TKeyType, TDataType>(this);
    }

    object System.ICloneable.Clone()
    {
      return Clone();
    }
  }
}
