using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  /// <summary>
  /// A trie keyed by file system paths: each directory name of a path is one level.
  /// </summary>
  public class FileSystemPathTrie<T> : QualifiedNamesTrie<T>
  {
    public FileSystemPathTrie(bool ignoreCase)
      : base(ignoreCase, FileSystemDefinition.DirectorySeparatorChar)
    {
    }

    /// <summary>The data at the path; setting replaces what is there.</summary>
    public T this[[NotNull] FileSystemPath path]
    {
      get { return Find(path.FullPath); }
      set { base[path.FullPath] = value; }
    }

    public bool Add([NotNull] FileSystemPath path, T data)
    {
      return Add(path.FullPath, data);
    }

    public T Find([NotNull] FileSystemPath path)
    {
      return Find(path.FullPath);
    }

    /// <summary>The data of the path or of its nearest ancestor that has data.</summary>
    public T FindLongestPrefix([NotNull] FileSystemPath path)
    {
      return FindLongestPrefix(path.FullPath);
    }

    public bool Remove([NotNull] FileSystemPath path)
    {
      return RemoveKey(path.FullPath);
    }

    [CanBeNull]
    public ITrieNode FindTrieNode([NotNull] FileSystemPath path)
    {
      return FindTrieNode(path.FullPath);
    }
  }
}
