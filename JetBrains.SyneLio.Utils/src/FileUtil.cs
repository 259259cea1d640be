using System;
using System.IO;
using System.Threading;
using JetBrains.Container;
using log4net;

namespace JetBrains.SyneLio.Utils
{
  public static class FileUtil
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    /// <summary>
    /// Null for a null or empty path.
    /// </summary>
    public static FileInfo From(string path)
    {
      return StringUtil.IsNullOrEmpty(path) ? null : new FileInfo(path);
    }

    /// <summary>
    /// The file at path, or at defaultPath when path is null or empty.
    /// </summary>
    public static FileInfo From(string path, string defaultPath)
    {
      return From(StringUtil.IsNullOrEmpty(path) ? defaultPath : path);
    }

    public static string FullPath(string path)
    {
      return Path.GetFullPath(path);
    }

    /// <summary>
    /// A rooted path as it is, else the path taken relative to baseDirectory; normalized either way.
    /// </summary>
    public static string MakeFullPath(string path, string baseDirectory)
    {
      if (Path.IsPathRooted(path))
        return Path.GetFullPath(path);
      return Path.GetFullPath(Path.Combine(baseDirectory, path));
    }

    /// <summary>
    /// The relative path that leads from the directory fromDirectory to path, with ".." steps
    /// where it lies outside; path itself (full) when the two have no common root.
    /// </summary>
    public static string RelativePathTo(string fromDirectory, string path)
    {
      var from = Split(Path.GetFullPath(fromDirectory));
      var to = Split(Path.GetFullPath(path));
      var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

      int common = 0;
      while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], comparison))
        common++;
      if (common == 0)
        return Path.GetFullPath(path);

      var result = "";
      for (int i = common; i < from.Length; i++)
        result = Path.Combine(result, "..");
      for (int i = common; i < to.Length; i++)
        result = Path.Combine(result, to[i]);
      return result.Length == 0 ? "." : result;
    }

    private static string[] Split(string fullPath)
    {
      var parts = fullPath.Split(new[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries);
      // A Unix full path starts with the separator: keep the root as a part so that two paths
      // always share it.
      if (fullPath.StartsWith("/"))
      {
        var rooted = new string[parts.Length + 1];
        rooted[0] = "/";
        Array.Copy(parts, 0, rooted, 1, parts.Length);
        return rooted;
      }
      return parts;
    }

    /// <summary>
    /// Deletes the file if it exists; a failure is only logged.
    /// </summary>
    public static void SafeDeleteFile(string path)
    {
      try
      {
        if (File.Exists(path))
          File.Delete(path);
      }
      catch (Exception e)
      {
        LOG.Warn("Failed to delete file " + path + ". " + e.Message, e);
      }
    }

    /// <summary>
    /// Deletes a file or a whole directory, read-only entries included, trying again a few times
    /// while another process still holds a file. Throws when it still fails.
    /// </summary>
    public static void SmartDelete(string path)
    {
      for (int attempt = 1; ; attempt++)
      {
        try
        {
          if (File.Exists(path))
          {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
          }
          else if (Directory.Exists(path))
          {
            foreach (var entry in Directory.GetFileSystemEntries(path))
              SmartDelete(entry);
            Directory.Delete(path, false);
          }
          return;
        }
        catch (IOException e)
        {
          if (attempt >= 5) throw;
          LOG.Debug("Failed to delete " + path + ", retrying. " + e.Message);
        }
        catch (UnauthorizedAccessException e)
        {
          if (attempt >= 5) throw;
          LOG.Debug("Failed to delete " + path + ", retrying. " + e.Message);
        }
        Thread.Sleep(100 * attempt);
      }
    }
  }
}
