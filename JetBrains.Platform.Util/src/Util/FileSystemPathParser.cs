using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Brings a path to the canonical form <see cref="FileSystemPath"/> keeps: one kind of separator,
  /// no empty or "." components, ".." folded into its parent, no trailing separator but after a root.
  /// </summary>
  public static class FileSystemPathParser
  {
    public const char DOT = '.';

    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <c>null</c>.</exception>
    /// <exception cref="InvalidPathException">The path has characters a path cannot hold.</exception>
    [NotNull]
    public static string Normalize([NotNull] string path)
    {
      if (path == null) throw new ArgumentNullException("path");
      if (path.IndexOfAny(FileSystemDefinition.InvalidPathChars) >= 0)
        throw new InvalidPathException(path);

      var separator = FileSystemDefinition.DirectorySeparatorChar;
      path = path.Replace(FileSystemDefinition.AltDirectorySeparatorChar, separator);
      if (path.Length == 0) return path;

      // The root is kept as it is: "\\server\share\", "C:\", "C:" or "\".
      string root = "";
      if (path.Length >= 2 && path[0] == separator && path[1] == separator)
      {
        var server = path.IndexOf(separator, 2);
        var share = server < 0 ? -1 : path.IndexOf(separator, server + 1);
        root = share < 0 ? path + separator : path.Substring(0, share + 1);
        path = share < 0 ? "" : path.Substring(share + 1);
      }
      else if (path.Length >= 2 && path[1] == FileSystemDefinition.VolumeSeparatorChar && FileSystemDefinition.VolumeSeparatorChar != separator && char.IsLetter(path[0]))
      {
        var isRooted = path.Length > 2 && path[2] == separator;
        root = path.Substring(0, isRooted ? 3 : 2);
        path = path.Substring(root.Length);
      }
      else if (path[0] == separator)
      {
        root = separator.ToString();
        path = path.Substring(1);
      }

      var components = new List<string>();
      foreach (var component in path.Split(separator))
      {
        if (component.Length == 0 || component == ".")
          continue;
        if (component == ".." && components.Count > 0 && components[components.Count - 1] != "..")
          components.RemoveAt(components.Count - 1);
        else if (component == ".." && root.Length > 0 && root[root.Length - 1] == separator)
          continue; // nothing above the root
        else
          components.Add(component);
      }

      var result = root + string.Join(separator.ToString(), components.ToArray());
      if (result.Length == 0 && path.Length > 0)
        return ".";
      return result;
    }
  }
}
