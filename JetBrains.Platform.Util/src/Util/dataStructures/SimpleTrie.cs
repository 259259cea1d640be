/*
 * Stores values under sequences of keys in a trie whose child lists stay sorted by key and are
 * searched by binary search. SetValue creates missing nodes along the path, so a node can exist
 * without a value. Both removal methods remember the highest node from which the path down is a
 * single chain holding nothing else, then cut that chain from its parent list in one step.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util.dataStructures
{
  public class SimpleTrie<TKey, TValue>
  {
    /// <summary>
    /// The root's key is never compared; a value under the empty key sequence lives on the root
    /// itself.
    /// </summary>
    private readonly TrieNode myRootNode = new TrieNode(default(TKey));

    private class TrieNode
    {
      public static readonly Func<TrieNode, TKey> FGetKey = (node => node.Key);

      public readonly TKey Key;
      /// <summary>
      /// Kept sorted by Key, since nodes are only added through InsertAt at the position the binary
      /// search reports.
      /// </summary>
      public List<TrieNode> Children = new List<TrieNode>();
      public TValue Value;
      public bool IsValueDefined;

      public TrieNode(TKey key)
      {
        Key = key;
      }
    }

    public bool TryGetValue(IList<TKey> keys, out TValue value)
    {
      var node = myRootNode;
      for (int i = 0; i < keys.Count; i++)
      {
        var key = keys[i];
        var searchResult = node.Children.BinarySearch(key, TrieNode.FGetKey);
        if (!searchResult.IsHit)
        {
          value = default(TValue);
          return false;
        }
        node = searchResult.HitItem;
      }
      if (!node.IsValueDefined)
      {
        value = default(TValue);
        return false;
      }
      value = node.Value;
      return true;
    }

    public void SetValue(IList<TKey> keys, TValue value)
    {
      var node = myRootNode;
      for (int i = 0; i < keys.Count; i++)
      {
        var key = keys[i];
        var searchResult = node.Children.BinarySearch(key, TrieNode.FGetKey);
        if (searchResult.IsHit)
        {
          node = searchResult.HitItem;
        }
        else
        {
          searchResult.InsertAt(node = new TrieNode(key));
        }
      }
      node.IsValueDefined = true;
      node.Value = value;
    }

    /// <summary>
    /// Returns true whenever the whole path exists, even if no value was stored at its end, and
    /// false for an empty key sequence. Example: with only a, b, c stored, node a becomes the
    /// candidate and is deleted from the root's children.
    /// </summary>
    public bool Remove(IList<TKey> keys)
    {
      var node = myRootNode;
      BinarySearchResult<TrieNode>? allInstance = null;
      for (int i = 0; i < keys.Count; i++)
      {
        var key = keys[i];
        var searchResult = node.Children.BinarySearch(key, TrieNode.FGetKey);
        if (!searchResult.IsHit)
        {
          return false;
        }
        node = searchResult.HitItem;
        // A node must stay if it ends the path but has children, or lies inside the path and holds
        // a value or another branch; such a node clears the candidate, and the next removable node
        // becomes the new one.
        var isOnePath = (i == keys.Count - 1)
                          ? node.Children.Count > 0
                          : node.IsValueDefined || node.Children.Count > 1;
        if (allInstance != null)
        {
          if (isOnePath)
          {
            allInstance = null;
          }
        }
        else
        {
          if (!isOnePath)
          {
            allInstance = searchResult;
          }
        }
      }
      if (node == myRootNode)
      {
        return false;
      }
      if (allInstance == null)
      {
        node.IsValueDefined = false;
        return true;
      }
      allInstance.Value.Items.RemoveAt(allInstance.Value.HitIndex);
      node.IsValueDefined = false;
      return true;
    }

    public bool IsEmpty
    {
      get
      {
        // The root's own value is not considered.
        return myRootNode.Children.Count == 0;
      }
    }

    /// <summary>
    /// Clears the value of every node along the matching part of the path, stopping at the first
    /// key not found, then drops the trailing chain if nothing else hangs from it. The root's value
    /// is never touched.
    /// </summary>
    public void RemoveAllKeyPrefixes([NotNull] IList<TKey> keys)
    {
      if (keys == null)
      {
        throw new ArgumentNullException("keys");
      }
      var node = myRootNode;
      BinarySearchResult<TrieNode>? allInstance = null;
      for (int i = 0; i < keys.Count; i++)
      {
        var key = keys[i];
        var searchResult = node.Children.BinarySearch(key, TrieNode.FGetKey);
        if (!searchResult.IsHit)
        {
          // If the last matched node has other children, cutting above it would lose them, so no
          // chain is removed.
          if (node.Children.Count > 0)
          {
            allInstance = null;
          }
          break;
        }
        node = searchResult.HitItem;
        node.IsValueDefined = false;
        node.Value = default(TValue);
        var isOnePath = (i == keys.Count - 1)
                          ? node.Children.Count > 0
                          : node.Children.Count > 1;
        if (allInstance != null)
        {
          if (isOnePath)
          {
            allInstance = null;
          }
        }
        else
        {
          if (!isOnePath)
          {
            allInstance = searchResult;
          }
        }
      }
      if (node == myRootNode)
      {
        return;
      }
      if (allInstance != null)
      {
        allInstance.Value.Items.RemoveAt(allInstance.Value.HitIndex);
        node.IsValueDefined = false;
      }
    }
  }
}
