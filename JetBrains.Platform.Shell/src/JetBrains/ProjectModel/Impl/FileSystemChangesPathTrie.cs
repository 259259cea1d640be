/*
 * Turns a trie of file system events, keyed by path segments, into trees of FileSystemChangeDelta
 * objects. Convert walks a node and all its descendants depth first. It rebuilds each full path by
 * joining segment keys with the directory separator and maps each event type to a change type.
 * GetDeltas either starts from every top-level entry, sending entries with an empty key through
 * the UNC handling, or starts only from the requested roots. The isIgnoredFolder callback is
 * checked before a node is converted, so an ignored path drops its whole subtree.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class FileSystemChangesPathTrie : FileSystemPathTrie<FileSystemEvent>
  {
    public FileSystemChangesPathTrie() : base(true)
    {
    }

    /// <summary>
    /// Created maps to ADDED and MovedIn to SUBTREE_CHANGED; any type not listed falls back to
    /// CHANGED.
    /// </summary>
    private static FileSystemChangeType GetChangeType(FileSystemEventType watcherChangeType)
    {
      switch (watcherChangeType)
      {
        case FileSystemEventType.Changed:
          return FileSystemChangeType.CHANGED;
        case FileSystemEventType.Deleted:
          return FileSystemChangeType.DELETED;
        case FileSystemEventType.Created:
          return FileSystemChangeType.ADDED;
        case FileSystemEventType.Renamed:
          return FileSystemChangeType.RENAMED;
        case FileSystemEventType.MovedIn:
          return FileSystemChangeType.SUBTREE_CHANGED;

        default:
          return FileSystemChangeType.CHANGED;
      }
    }

    // Returns null if new delta is ignored by isIgnoredFolder
    [CanBeNull]
    private static FileSystemChangeDelta Convert(
      string newPathKey, ITrieNode node, Func<FileSystemPath, bool> isIgnoredFolder)
    {
      var key = new FileSystemPath(newPathKey);
      if (isIgnoredFolder(key))
        return null;
        
      var qualifiedNamesEvent = node.Data;
        
      // Only a rename carries a distinct old path; for every other event the old and new paths are
      // the same.
      var oldKey = qualifiedNamesEvent.Type == FileSystemEventType.Renamed ? qualifiedNamesEvent.OldFullPath : key;
        
      var children = node.GetChildren();
      IList<FileSystemChangeDelta> childrenDelta;
      if (children.Length == 0)
        childrenDelta = EmptyArray<FileSystemChangeDelta>.Instance;
      else
      {
        childrenDelta = new List<FileSystemChangeDelta>(children.Length);
        for (int i = 0; i < children.Length; i++)
        {
          // Child paths are built from the parent's full path, so parent "a" with child key "b"
          // yields a, separator, b.
          var newdelta = Convert(newPathKey + FileSystemDefinition.DirectorySeparatorString + children[i].Key,
                                 children[i].TrieNode, isIgnoredFolder);
          if (newdelta != null)
            childrenDelta.Add(newdelta);
        }
      }
      // Ignored children are simply absent from the list; the parent delta is still produced.
      return new FileSystemChangeDelta(childrenDelta, GetChangeType(qualifiedNamesEvent.Type), oldKey, key);
    }
        
    private IList<FileSystemChangeDelta> GetDeltas(Func<FileSystemPath, bool> isIgnoredFolder)
    {
      var children = myRoot.GetChildren();
      if (children.Length == 0)
        return EmptyArray<FileSystemChangeDelta>.Instance;
      
      var result = new List<FileSystemChangeDelta>(children.Length);
      foreach (var child in children)
      {
        // An empty top-level key marks a UNC path, whose real segments lie one level deeper and
        // need their own prefix.
        if (StringUtil.IsEmpty(child.Key))
        {
          // UNC path
          ProcessDeltasFromUncEntry(child, result, isIgnoredFolder);
        }
        else
        {
            var delta = Convert(child.Key, child.TrieNode, isIgnoredFolder);
            if (delta != null)
              result.Add(delta);
        }
      }

      return result;
    }

    public void ProcessDeltasFromUncEntry(TrieEntry uncEntry, IList<FileSystemChangeDelta> result, Func<FileSystemPath, bool> isIgnoredFolder)
    {
      foreach (var uncChild in uncEntry.TrieNode.GetChildren())
      {
        // A second empty key marks an extended UNC path, where two levels of keys form the prefix:
        // two separators, the first key, a separator and the second key.
        if (string.IsNullOrEmpty(uncChild.Key))
        {
          // Extended UNC
          foreach (var uncChild1 in uncChild.TrieNode.GetChildren())
          {
            foreach (var uncChild2 in uncChild1.TrieNode.GetChildren())
            {
              var path = string.Concat(FileSystemDefinition.DirectorySeparatorChar, FileSystemDefinition.DirectorySeparatorChar,
                         uncChild1.Key, FileSystemDefinition.DirectorySeparatorChar, uncChild2.Key);
              var delta = Convert(path, uncChild2.TrieNode, isIgnoredFolder);
              if (delta != null)
                result.Add(delta);
            }
          }
        }
        else
        {
          // A plain UNC entry gets a single separator in front of its key before conversion.
          var path = FileSystemDefinition.DirectorySeparatorChar + uncChild.Key;

          var delta = Convert(path, uncChild.TrieNode, isIgnoredFolder);
          if (delta != null)
            result.Add(delta);
        }
      }
    }

    public IList<FileSystemChangeDelta> GetDeltas(FileSystemPath[] roots, Func<FileSystemPath, bool> isIgnoredFolder)
    {
      // A null roots array means the whole trie is reported.
      if (roots == null)
        return GetDeltas(isIgnoredFolder);

      var result = new List<FileSystemChangeDelta>();
      foreach (var root in roots)
      {
        // Roots that have no node in the trie produce no delta.
        var node = FindTrieNode(root);
        if (node != null)
        {
          var delta = Convert(root.FullPath, node, isIgnoredFolder);
          if (delta != null)
            result.Add(delta);
        }
      }
      return result.ToArray();
    }
  }
}
