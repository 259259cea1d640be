using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// The pending changes a provider last read, so that a refresh of one directory needs to read only that directory
  /// again. Changes are kept in the order they came, each once.
  /// </summary>
  public class VcsChangesCache<T> where T : VcsChange
  {
    private readonly List<T> myChanges = new List<T>();

    public void Clear()
    {
      myChanges.Clear();
    }

    public void AddChanges([NotNull] IEnumerable<T> changes)
    {
      foreach (T change in changes)
      {
        if (!myChanges.Contains(change))
          myChanges.Add(change);
      }
    }

    /// <summary>
    /// Drops the changes of files in the directory or below it and adds these in their place.
    /// </summary>
    public void UpdateSubtree([NotNull] FileSystemPath directory, [NotNull] IEnumerable<T> changes)
    {
      myChanges.RemoveAll(change => IsUnder(change.FilePath, directory.FullPath));
      AddChanges(changes);
    }

    [NotNull]
    public T[] GetChanges()
    {
      return myChanges.ToArray();
    }

    private static bool IsUnder(string path, string directory)
    {
      var prefix = directory.TrimEnd('\\', '/');
      return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
             (path.Length == prefix.Length || path[prefix.Length] == '\\' || path[prefix.Length] == '/');
    }
  }
}
