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

    public bool Add([NotNull] FileSystemPath path, T data)
    {
      return Add(path.FullPath, data);
    }

    public T Find([NotNull] FileSystemPath path)
    {
      return Find(path.FullPath);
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
