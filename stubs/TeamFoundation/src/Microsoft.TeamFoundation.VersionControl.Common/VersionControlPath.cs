// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001): the
// server path helpers the version-control client uses.
using System;

namespace Microsoft.TeamFoundation.VersionControl.Common
{
  /// <summary>
  /// Server paths: "$/" is the root, '/' the separator, compared without case.
  /// </summary>
  public static class VersionControlPath
  {
    public const string RootFolder = "$/";

    public static bool IsServerItem(string path)
    {
      return path != null && path.StartsWith("$", StringComparison.Ordinal);
    }

    public static bool Equals(string item1, string item2)
    {
      return string.Equals(item1.TrimEnd('/'), item2.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when item is parent itself or below it.
    /// </summary>
    public static bool IsSubItem(string item, string parent)
    {
      parent = parent.TrimEnd('/');
      return Equals(item, parent) || item.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
    }

    public static string Combine(string parent, string relative)
    {
      return relative.Length == 0 ? parent : parent.TrimEnd('/') + "/" + relative.Trim('/');
    }

    public static string GetFolderName(string item)
    {
      int slash = item.TrimEnd('/').LastIndexOf('/');
      return slash <= 1 ? RootFolder : item.Substring(0, slash);
    }

    /// <summary>
    /// The first name below the root: "$/Project/a.cs" is in the team project "Project".
    /// </summary>
    public static string GetTeamProjectName(string item)
    {
      string rest = item.Substring(RootFolder.Length);
      int slash = rest.IndexOf('/');
      return slash < 0 ? rest : rest.Substring(0, slash);
    }
  }
}
