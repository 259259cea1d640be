/*
 * Maps delimiter-separated names such as "A.B.C" to values by storing one node per segment in a
 * tree. Each node keeps its children in a dictionary keyed by segment slices, compared with either
 * the default or the case-insensitive comparer, and the root stands for the empty name. Public
 * methods locate nodes through recursive Node helpers, which advance a start index through the
 * original string instead of splitting it. Childless nodes share one static empty dictionary until
 * a first child is inserted. A ContainsNoData flag marks nodes that are new or cleared. Dumping
 * and other traversals go through ITrieNodeVisitor, with RecursiveQualifiedNamesTrieVisitior
 * providing depth-first descent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.DataStructures;

namespace JetBrains.Util
{
  /// <summary>
  /// The delimiter and comparer are fixed at construction; the parameterless constructor uses '.'
  /// and StringSlice.DefaultComparer.
  /// </summary>
  [Serializable]
  public class QualifiedNamesTrie<T>
  {
    [NotNull] private readonly IEqualityComparer<StringSlice> myComparer;
    private readonly char myDelimiter;
    /// <summary>
    /// Node for the empty qualification. RemoveKey and RemoveSubtree replace it with a fresh node
    /// rather than clearing it.
    /// </summary>
    [NotNull] protected Node myRoot = new Node();

    public QualifiedNamesTrie()
    {
      myDelimiter = '.';
      myComparer = StringSlice.DefaultComparer;
    }
    public QualifiedNamesTrie(bool ignoreCase, char delimiter)
    {
      myDelimiter = delimiter;
      myComparer = ignoreCase ? StringSlice.CaseInsensitiveComparer : StringSlice.DefaultComparer;
    }


    /// <summary>
    /// The method does not check itself whether a node by the specified key
    /// already exists or not: if it already exists, then its value will be replaced
    /// with the specified one. In order to avoid accidental error in using this method,
    /// there is a version of it which checks and asserts duplicate keys.
    /// </summary>
    public T this[string qualification]
    {
      get
      {
        return Find(qualification);
      }
      set
      {
        // The setter passes overwrite=true, so an existing value at that key is replaced without
        // any assertion.
        Add(qualification, value, true);
      }
    }



    private static bool IsValid(string qualification)
    {
      return qualification != null;
    }


    public bool Add(string qualification, T data)
    {
      return Add(qualification, data, false);
    }
    /// <summary>
    /// For the empty qualification only the root is touched. It takes the data if it holds none,
    /// any different value already there is reported through Assertion.Fail, and this path returns
    /// false even when it stored the data. Otherwise AddToChildren walks or creates one node per
    /// segment, and the data is stored with a true result when overwriting or when the last node's
    /// ContainsNoData flag is set.
    /// </summary>
    private bool Add(string qualification, T data, bool overwrite)
    {
      if (qualification.Length == 0)
      {
        if (myRoot.ContainsNoData)
        {
          myRoot.Data = data;
          myRoot.ContainsNoData = false;
        }
        if (!myRoot.Data.Equals(data))
          Assertion.Fail("Root {0}, actual {1}", myRoot.Data, data);
        return false;
      }

      Node result = myRoot.AddToChildren(this, qualification, 0);
      if (overwrite || result.ContainsNoData)
      {
        result.Data = data;
        return true;
      }
      Assertion.Fail("Attempted to add a duplicate key");
      return false;
    }


    /// <summary>
    /// Marks the node as empty but keeps it and its children in the tree; an unknown name is
    /// ignored.
    /// </summary>
    public void ClearData([NotNull] string qualification)
    {
      Node node = FindNode(qualification);
      if (node != null)
      {
        node.ContainsNoData = true;
        node.Data = default(T);
      }
    }


    /// <summary>
    /// Returns null when any segment of the name is missing; the empty name maps to the root.
    /// </summary>
    private Node FindNode(string qualification)
    {
      if (qualification.Length == 0)
        return myRoot;
      return myRoot.FindInChildren(this, qualification, 0);
    }
    /// <summary>
    /// Never returns null: if not even the first segment matches, the root comes back, and
    /// FindLongestPrefix turns that into default(T).
    /// </summary>
    private Node FindLongestPrefixNode(string qualification)
    {
      if (qualification.Length == 0)
        return myRoot;
      return myRoot.FindLongestPrefix(this, qualification, 0) ?? myRoot;
    }

    [CanBeNull]
    public ITrieNode FindTrieNode(string qualification)
    {
      return FindNode(qualification);
    }

    public T Find(string qualification)
    {
      Node node = FindNode(qualification);
      return node != null ? node.Data : default(T);
    }
    /// <summary>
    /// Returns the data of the deepest node reached by matching leading segments, whether or not
    /// that node was given a value. Example: with only "A.B" stored, "A.B.X.Y" yields the value at
    /// "A.B", while "Z.Q" matches nothing and yields default(T).
    /// </summary>
    public T FindLongestPrefix(string qualification)
    {
      Node node = FindLongestPrefixNode(qualification);
      return node != myRoot ? node.Data : default(T);
    }
    /// <summary>
    /// Splits at the last delimiter, so "A.B.C" gives child "C" and the node for "A.B". A name
    /// without a delimiter gives the root and the whole name. Returns null when the parent path
    /// does not exist.
    /// </summary>
    [CanBeNull]
    private Node FindParentNode([NotNull] string qualifiedName, [NotNull] out string childName)
    {
      int nLastDot = qualifiedName.LastIndexOf(myDelimiter);
      if (nLastDot == -1)
      {
        childName = qualifiedName;
        return myRoot;
      }

      childName = qualifiedName.Substring(nLastDot + 1);
      return FindNode(qualifiedName.Substring(0, nLastDot));
    }
    /// <summary>
    /// Detaches the named node with all its descendants and attaches it under the new parent, keyed
    /// by the last segment of the new name and replacing any child already there. Does nothing when
    /// either parent path or the old node is missing. Both parents are looked up before anything is
    /// removed.
    /// </summary>
    public void MoveSubtree(string oldQualifiedName, string newQualifiedName)
    {
      string childNameOld, childNameNew;
      Node parentOld = FindParentNode(oldQualifiedName, out childNameOld);
      Node parentNew = FindParentNode(newQualifiedName, out childNameNew);
      if (parentOld == null || parentNew == null)
        return;

      Node nodeToMove = parentOld.FindChildNode(childNameOld);
      if (nodeToMove == null)
        return;

      parentOld.RemoveFromChildren(childNameOld);
      parentNew.AddNodeToChildren(this, childNameNew, nodeToMove);
    }

    /// <summary>
    /// Returns a snapshot array; an unknown name gives the shared empty array.
    /// </summary>
    [NotNull]
    public TrieEntry[] GetChildren(string qualification)
    {
      Node node = FindNode(qualification);
      return node != null ? node.GetChildren() : EmptyArray<TrieEntry>.Instance;
    }


    /// <summary>
    /// Passes only the direct children's data, including the default value of children that hold
    /// none; the found node's own data is not passed.
    /// </summary>
    public void CollectChildrenData(string qualification, IDataConsumer consumer)
    {
      Node node = FindNode(qualification);
      if (node != null)
        node.ChildrenData(consumer);
    }
    /// <summary>
    /// Passes every descendant's data in pre-order, each child before its own children, excluding
    /// the found node itself.
    /// </summary>
    public void CollectSubTreeData(string qualification, IDataConsumer consumer)
    {
      Node node = FindNode(qualification);
      if (node == null)
        return;
      node.SubtreeData(consumer);
    }

    /// <summary>
    /// For the empty name the root is discarded only when it has no children, and the result says
    /// whether it held data. Otherwise Node.RemoveKey returns true whenever the final segment
    /// exists, whether or not it held data.
    /// </summary>
    public bool RemoveKey(string qualification)
    {
      if (qualification.Length == 0 && !myRoot.HasChildren())
      {
        bool result = !myRoot.ContainsNoData;
        myRoot = new Node();
        return result;
      }
      return myRoot.RemoveKey(this, qualification, 0);
    }
    /// <summary>
    /// The empty name resets the whole trie, and the result reports only whether the root itself
    /// held data.
    /// </summary>
    public bool RemoveSubtree(string qualification)
    {
      if (qualification.Length == 0)
      {
        bool result = !myRoot.ContainsNoData;
        myRoot = new Node();
        return result;
      }
      return myRoot.RemoveSubtree(this, qualification, 0);
    }
    /// <summary>
    /// Output starts with the root's "Value=" line. Each child then writes "Key=name " followed by
    /// its own Value line, indented two more spaces per level below the root's children.
    /// </summary>
    public void Dump([NotNull] TextWriter to, [NotNull] Func<T, string> dataPresenter)
    {
      var dumper = new Dumper(to, dataPresenter);
      myRoot.Accept(dumper);
    }

    /// <summary>
    /// Fits the dataPresenter parameter of Dump; a null value becomes the text "null".
    /// </summary>
    [NotNull]
    public static string DefaultDataConverter(T data)
    {
      return data != null ? data.ToString() : "null";
    }



    /// <summary>
    /// One segment's node: its data, its ContainsNoData flag and a map from child segment to child
    /// node.
    /// </summary>
    [Serializable]
    protected internal class Node : ITrieNode
    {
      /// <summary>
      /// Shared placeholder for childless nodes, compared by reference. It must never be written
      /// to, so every insertion first calls EnsureChildrenMapCreated.
      /// </summary>
      private static readonly Dictionary<StringSlice, Node> ourEmptyChildren = new Dictionary<StringSlice, Node>();
      private T myData;
      private Dictionary<StringSlice, Node> myChildren = ourEmptyChildren;
      /// <summary>
      /// Copies only the data and the ContainsNoData flag. The new node gets an empty dictionary
      /// sized for this node's child count and using targetTrie's comparer, and MergeWith fills in
      /// the children afterwards.
      /// </summary>
      public Node Copy(QualifiedNamesTrie<T> targetTrie)
      {
        return new Node
               {
                 myChildren = new Dictionary<StringSlice, Node>(myChildren.Count, targetTrie.myComparer),
                 myData = myData,
                 ContainsNoData = ContainsNoData
               };
      }
      public Node()
      {
        ContainsNoData = true;
      }
      public bool ContainsNoData { get; internal set; }
      public T Data
      {
        get { return myData; }
        set { myData = value; }
      }
      /// <summary>
      /// Builds a snapshot, so callers may change the dictionary while iterating the result; order
      /// follows dictionary enumeration.
      /// </summary>
      public TrieEntry[] GetChildren()
      {
        var result = new TrieEntry[myChildren.Count];
        int nIndex = 0;
        foreach (KeyValuePair<StringSlice, Node> pair in myChildren)
          result[nIndex++] = new TrieEntry(pair.Key.ToString(), pair.Value);
        return result;
      }
      public bool HasChildren()
      {
        return myChildren.Count > 0;
      }

      /// <summary>
      /// Only calls the visitor; descending into children is left to the visitor, as in
      /// RecursiveQualifiedNamesTrieVisitior.
      /// </summary>
      public void Accept(ITrieNodeVisitor visitor)
      {
        visitor.Visit(this);
      }
      public TrieEntry FindChild(string key)
      {
        Node node;
        return myChildren.TryGetValue(new StringSlice(key), out node) ? new TrieEntry(key, node) : null;
      }

      [CanBeNull]
      public Node FindInChildren(QualifiedNamesTrie<T> trie, string qualifiedName, int startIndex)
      {
        // Walks by moving startIndex past each delimiter. Example with '.' and "A.B.C": the
        // delimiter at index 1 gives "A" and restarts at 2, the one at 3 gives "B" and restarts at
        // 4, and with no further delimiter "C" is looked up directly. Any missing segment gives
        // null.
        if (myChildren == ourEmptyChildren)
          return null;
        int nPeriod = qualifiedName.IndexOf(trie.myDelimiter, startIndex);

        if (nPeriod == -1)
        {
          var child = new StringSlice(qualifiedName, startIndex, qualifiedName.Length - startIndex);
          return myChildren.ValueOrDefault(child);
        }

        var childKey = new StringSlice(qualifiedName, startIndex, nPeriod - startIndex);
        Node nextChild;
        if (!myChildren.TryGetValue(childKey, out nextChild))
          return null;
        return nextChild.FindInChildren(trie, qualifiedName, nPeriod + 1);
      }

      [CanBeNull]
      public Node FindLongestPrefix(QualifiedNamesTrie<T> trie, string qualifiedName, int startIndex)
      {
        // Returns this node as soon as it has no children or the next segment is missing, so the
        // result is the deepest matched node and never null.
        if (myChildren == ourEmptyChildren)
          return this;
        int nPeriod = qualifiedName.IndexOf(trie.myDelimiter, startIndex);

        if (nPeriod == -1)
        {
          var child = new StringSlice(qualifiedName, startIndex, qualifiedName.Length - startIndex);
          return myChildren.ValueOrDefault(child) ?? this;
        }

        var childKey = new StringSlice(qualifiedName, startIndex, nPeriod - startIndex);
        Node nextChild = myChildren.ValueOrDefault(childKey);
        if (nextChild != null)
          return nextChild.FindLongestPrefix(trie, qualifiedName, nPeriod + 1);
        return this;
      }

      /// <summary>
      /// Gets or creates the child; callers must have replaced the shared empty map first.
      /// </summary>
      private Node GetChild(StringSlice key)
      {
        Node child;
        if (myChildren.TryGetValue(key, out child)) return child;

        child = new Node();
        myChildren[key] = child;
        return child;
      }

      private void EnsureChildrenMapCreated(QualifiedNamesTrie<T> trie)
      {
        if (ReferenceEquals(myChildren, ourEmptyChildren))
          myChildren = new Dictionary<StringSlice, Node>(trie.myComparer);
      }
      /// <summary>
      /// Overwrites any child already stored under the same key.
      /// </summary>
      internal void AddNodeToChildren(QualifiedNamesTrie<T> trie, string key, Node node)
      {
        EnsureChildrenMapCreated(trie);
        myChildren[new StringSlice(key)] = node;
      }
      internal void RemoveFromChildren(string key)
      {
        myChildren.Remove(new StringSlice(key));
      }
      [CanBeNull]
      internal Node FindChildNode(string key)
      {
        return myChildren.ValueOrDefault(new StringSlice(key));
      }

      // Creates a chain of tries from the qualifiedName
      public Node AddToChildren(QualifiedNamesTrie<T> trie, string qualifiedName, int startIndex)
      {
        // Each node along the path gets its own map before GetChild inserts into it, and missing
        // segments get new empty nodes; the node for the last segment is returned.
        EnsureChildrenMapCreated(trie);
        int nPeriod = qualifiedName.IndexOf(trie.myDelimiter, startIndex);

        if (nPeriod == -1)
        {
          var child = new StringSlice(qualifiedName, startIndex, qualifiedName.Length - startIndex);
          return GetChild(child);
        }
        else
        {
          var childName = new StringSlice(qualifiedName, startIndex, nPeriod - startIndex);
          Node child = GetChild(childName);
          return child.AddToChildren(trie, qualifiedName, nPeriod + 1);
        }
      }

      /// <summary>
      /// At the last segment, a childless node is removed from its parent, while a node with
      /// children is only emptied. Parents left without children stay in the tree. Example: with
      /// only "A.B" stored, removing "A.B" drops B, and A remains with an empty map.
      /// </summary>
      public bool RemoveKey(QualifiedNamesTrie<T> trie, string qualifiedName, int startIndex)
      {
        if (myChildren == ourEmptyChildren)
          return false;
        int nPeriod = qualifiedName.IndexOf(trie.myDelimiter, startIndex);

        if (nPeriod == -1)
        {
          var child = new StringSlice(qualifiedName, startIndex, qualifiedName.Length - startIndex);
          Node node;
          if (!myChildren.TryGetValue(child, out node))
            return false;
          if (node.myChildren.Count == 0)
            myChildren.Remove(child);
          else
          {
            node.ContainsNoData = true;
            node.Data = default(T);
          }
          return true;
        }

        var childName = new StringSlice(qualifiedName, startIndex, nPeriod - startIndex);
        Node current;
        if (!myChildren.TryGetValue(childName, out current))
          return false;
        return current.RemoveKey(trie, qualifiedName, nPeriod + 1);
      }

      /// <summary>
      /// Drops the last segment's entry and all its descendants with it; returns false when any
      /// segment is missing.
      /// </summary>
      public bool RemoveSubtree(QualifiedNamesTrie<T> trie, string qualifiedName, int startIndex)
      {
        if (myChildren == ourEmptyChildren)
          return false;
        int nPeriod = qualifiedName.IndexOf(trie.myDelimiter, startIndex);

        if (nPeriod == -1)
        {
          var child = new StringSlice(qualifiedName, startIndex, qualifiedName.Length - startIndex);
          Node node;
          if (!myChildren.TryGetValue(child, out node))
            return false;
          myChildren.Remove(child);
          return true;
        }

        var childName = new StringSlice(qualifiedName, startIndex, nPeriod - startIndex);
        Node current;
        if (!myChildren.TryGetValue(childName, out current))
          return false;
        return current.RemoveSubtree(trie, qualifiedName, nPeriod + 1);
      }

      public void ChildrenData(IDataConsumer consumer)
      {
        if (myChildren == ourEmptyChildren)
          return;
        foreach (Node node in myChildren.Values)
          consumer.Add(node.myData);
      }

      public void SubtreeData(IDataConsumer consumer)
      {
        if (myChildren == ourEmptyChildren)
          return;
        foreach (Node child in myChildren.Values)
        {
          consumer.Add(child.myData);
          child.SubtreeData(consumer);
        }
      }
    }
    /// <summary>
    /// Pairs a child's segment text with its node; instances are created only inside the trie.
    /// </summary>
    public class TrieEntry
    {
      private readonly string myKey;
      private readonly Node myNode;

      internal TrieEntry(string key, Node node)
      {
        myKey = key;
        myNode = node;
      }
      public string Key
      {
        get { return myKey; }
      }
      public ITrieNode TrieNode
      {
        get { return myNode; }
      }
    }
    /// <summary>
    /// Returns the value to store in the first node.
    /// </summary>
    public delegate T NodeMergeHandler([NotNull] ITrieNode first, [NotNull] ITrieNode second);

    public void MergeWith([NotNull] QualifiedNamesTrie<T> otherTrie, [NotNull] NodeMergeHandler mergeHandler)
    {
      MergeWith(myRoot, otherTrie.myRoot, otherTrie, mergeHandler);
    }
    /// <summary>
    /// Merges in pre-order: the handler's result replaces this node's data, then each child of the
    /// other node is matched by key. A child missing here is added as a Copy, so the handler sees
    /// that copy, already holding the other node's data, together with the original. Example: this
    /// trie holds "A" and the other holds "A.B", so the handler runs for the root, then A, then B.
    /// </summary>
    private void MergeWith([NotNull] Node currNode, [NotNull] Node otherCurrNode, QualifiedNamesTrie<T> otherTrie, [NotNull] NodeMergeHandler mergeHandler)
    {
      currNode.Data = mergeHandler(currNode, otherCurrNode);
      foreach (TrieEntry entry in otherCurrNode.GetChildren())
      {
        string key = entry.Key;

        Node frstChild;
        TrieEntry child = currNode.FindChild(key);
        if (child == null)
        {
          frstChild = ((Node)entry.TrieNode).Copy(otherTrie);
          currNode.AddNodeToChildren(this, key, frstChild);
        }
        else
          frstChild = (Node)child.TrieNode;
        MergeWith(frstChild, (Node)entry.TrieNode, otherTrie, mergeHandler);
      }
    }
    /// <summary>
    /// Receives node data from CollectChildrenData and CollectSubTreeData.
    /// </summary>
    public interface IDataConsumer
    {
      void Add([NotNull] T data);
    }
    #region dump support

    /// <summary>
    /// Padding starts at -2 so the root's ProcessBeforeChildren raises it to 0 and the root's
    /// children print unindented. Each deeper level adds two spaces, and ProcessAfterChildren takes
    /// them back.
    /// </summary>
    private class Dumper : RecursiveQualifiedNamesTrieVisitior<T>
    {
      private readonly Func<T, string> myDataPresenter;
      private readonly TextWriter myWriter;
      private int myPadCount = -2;

      public Dumper(TextWriter writer, Func<T, string> dataPresenter)
      {
        myWriter = writer;
        myDataPresenter = dataPresenter;
      }
      protected override void ProcessBeforeChildren(ITrieNode trieNode)
      {
        T data = trieNode.Data;
        // Null data prints "(null)" without calling the presenter.
        myWriter.WriteLine("Value={0}", data == null ? "(null)" : myDataPresenter(data));
        myPadCount += 2;
      }

      protected override void ProcessChild(TrieEntry childEntry)
      {
        string padding = new string(' ', myPadCount);
        // Uses Write rather than WriteLine: the child's "Value=" text, written by the recursive
        // visit, finishes the same line.
        myWriter.Write("{0}Key={1} ", padding, childEntry.Key);
        base.ProcessChild(childEntry);
      }

      protected override void ProcessAfterChildren(ITrieNode trieNode)
      {
        myPadCount -= 2;
      }
    }
    #endregion




    public interface ITrieNode
    {
      T Data { get; set; }
      TrieEntry[] GetChildren();
      void Accept([NotNull] ITrieNodeVisitor visitor);
      [CanBeNull]
      TrieEntry FindChild(string key);
    }
    public interface ITrieNodeVisitor
    {
      void Visit([NotNull] ITrieNode trieNode);
    }
  }

  /// <summary>
  /// Depth-first visitor: Visit runs the before hook, then ProcessChild for each entry of a child
  /// snapshot, then the after hook. ProcessChild visits the child by default, so an override that
  /// skips base stops descent below that level.
  /// </summary>
  public class RecursiveQualifiedNamesTrieVisitior<T> : QualifiedNamesTrie<T>.ITrieNodeVisitor
  {
    public virtual void Visit([NotNull] QualifiedNamesTrie<T>.ITrieNode trieNode)
    {
      ProcessBeforeChildren(trieNode);
      foreach (QualifiedNamesTrie<T>.TrieEntry child in trieNode.GetChildren())
        ProcessChild(child);
      ProcessAfterChildren(trieNode);
    }

    protected virtual void ProcessBeforeChildren([NotNull] QualifiedNamesTrie<T>.ITrieNode trieNode)
    {
    }



    protected virtual void ProcessChild([NotNull] QualifiedNamesTrie<T>.TrieEntry childEntry)
    {
      Visit(childEntry.TrieNode);
    }
    protected virtual void ProcessAfterChildren([NotNull] QualifiedNamesTrie<T>.ITrieNode trieNode)
    {
    }
  }
}
