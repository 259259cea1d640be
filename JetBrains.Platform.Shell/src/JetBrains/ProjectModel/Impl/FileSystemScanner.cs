/*
 * Collects the files and directories that match an include pattern and no exclude pattern into a
 * path trie. The constructor groups include patterns by their base path. Scan then walks each base
 * path, recursively if any pattern for it was recursive. A directory enters the trie when it is
 * itself included or anything stored beneath it was, so stored entries keep their ancestors up to
 * the search directory. Scan must run before Trie and RootPaths hold results.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class FileSystemScanner
  {
    private readonly Pattern[] myIncludePatterns;
    private readonly Pattern[] myExcludePatterns;
    private readonly FileSystemPathTrie<FileSystemEntryInfo> myTrie
      = new FileSystemPathTrie<FileSystemEntryInfo>(true);

    private readonly Hashtable mySearchDirectories = new Hashtable();
    private readonly JetHashSet<FileSystemPath> myScannedPaths = new JetHashSet<FileSystemPath>();
    private readonly JetHashSet<FileSystemPath> myPathsWithIncludedChildren = new JetHashSet<FileSystemPath>();
    private readonly List<FileSystemPath> myRootPaths = new List<FileSystemPath>();

    public FileSystemScanner(Pattern[] includePatterns, Pattern[] excludePatterns)
    {
      myIncludePatterns = includePatterns;
      myExcludePatterns = excludePatterns;

      foreach (var pattern in includePatterns)
      {
        var dir = pattern.BasePath;
        // Several patterns can share a base path; the entry becomes recursive if any one of them
        // is, and never reverts to non-recursive.
        var info = (SearchDirectoryInfo) mySearchDirectories[dir];
        if (info == null)
          mySearchDirectories.Add(dir, new SearchDirectoryInfo(dir, pattern.IsRecursive));
        else if (pattern.IsRecursive)
          info.IsRecursive = pattern.IsRecursive;
      }
    }

    private class SearchDirectoryInfo
    {
      public readonly FileSystemPath Path;
      public bool IsRecursive;

      public SearchDirectoryInfo(FileSystemPath path, bool isRecursive)
      {
        Path = path;
        IsRecursive = isRecursive;        
      }

      /// <summary>
      /// Equality and hashing look only at Path, ignoring IsRecursive.
      /// </summary>
      public override bool Equals(object obj)
      {
        var info = (SearchDirectoryInfo)obj;
        return Path == info.Path;
      }

      public override int GetHashCode()
      {
        return Path.GetHashCode();
      }
    }

    public FileSystemPathTrie<FileSystemEntryInfo> Trie { get { return myTrie; } }
    public FileSystemPath[] RootPaths { get { return myRootPaths.ToArray(); } }

    private bool ScanDirectory(FileSystemPath path, bool recursive)
    {
      // Each path is walked recursively at most once, so overlapping search directories are not walked
      // twice; a repeat visit reports the result of the earlier walk.
      if (myScannedPaths.Contains(path))
        return myPathsWithIncludedChildren.Contains(path);
      // Only recursive walks are recorded, so a non-recursive scan does not stop a later recursive
      // walk of the same path. The mark is set before the existence check, so a missing directory
      // is remembered as having no included children.
      if (recursive)
        myScannedPaths.Add(path);

      if (!path.ExistsDirectory)
        return false;

      bool hasIncludedChildren = false;
      foreach (var directory in path.GetChildDirectories())
      {
        if (recursive)
        {
          if (ScanDirectory(directory, true))
            hasIncludedChildren = true;
        }
        else if (IsPathIncluded(directory))
        {
          hasIncludedChildren = true;
          myTrie.Add(directory, directory.Info);
        }
      }

      foreach (var file in path.GetChildFiles())
      {
        if (!IsPathIncluded(file))
          continue;
        hasIncludedChildren = true;
        myTrie.Add(file, file.Info);
      }

      // Storing a directory whose descendants matched keeps the trie connected from the search
      // directory down.
      if (IsPathIncluded(path) || hasIncludedChildren)
      {
        myTrie.Add(path, path.Info);
        hasIncludedChildren = true;
      }

      if (hasIncludedChildren)
        myPathsWithIncludedChildren.Add(path);
      return hasIncludedChildren;
    }

    private bool IsPathIncluded(FileSystemPath path)
    {
      // With no include patterns nothing is ever included; exclude patterns only remove paths an
      // include pattern already matched.
      bool isIncluded = false;
      foreach (var pattern in myIncludePatterns)
      {
        if (!pattern.MatchWith(path))
          continue;
        isIncluded = true;
        break;
      }

      if (isIncluded)
      {
        foreach (var pattern in myExcludePatterns)
        {
          if (!pattern.MatchWith(path))
            continue;
          isIncluded = false;
          break;
        }
      }
      return isIncluded;
    }

    public void Scan()
    {
      foreach (SearchDirectoryInfo info in mySearchDirectories.Values)
      {
        ScanDirectory(info.Path, info.IsRecursive);
        // The search directory is recorded as a root even when it does not exist or yielded
        // nothing.
        myRootPaths.Add(info.Path);
      }
    }
  }
}
