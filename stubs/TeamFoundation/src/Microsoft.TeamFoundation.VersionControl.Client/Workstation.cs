// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// This computer's cache of workspaces, which finds the workspace of a local path without asking a server: the file
  /// &lt;local application data&gt;/Microsoft/Team Foundation/4.0/Cache/VersionControl.config
  /// (&lt;workspaces&gt;&lt;workspace name owner server&gt;&lt;mapped path/&gt;...); a workspace is added when it is created.
  /// </summary>
  public sealed class Workstation
  {
    private static readonly Workstation ourCurrent = new Workstation();

    public static Workstation Current
    {
      get { return ourCurrent; }
    }

    private static string CacheFile
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Team Foundation", "4.0", "Cache", "VersionControl.config"); }
    }

    private static XElement Load()
    {
      return File.Exists(CacheFile) ? XElement.Load(CacheFile) : new XElement("workspaces");
    }

    /// <summary>
    /// The workspace whose mapped folder holds the path (the innermost one), or null.
    /// </summary>
    public WorkspaceInfo GetLocalWorkspaceInfo(string localPath)
    {
      localPath = Path.GetFullPath(localPath);
      var found = Load().Elements("workspace")
        .SelectMany(workspace => workspace.Elements("mapped").Select(mapped => new {workspace, path = (string) mapped.Attribute("path")}))
        .Where(mapped => Workspace.IsLocalSubItem(localPath, mapped.path)).OrderByDescending(mapped => mapped.path.Length).FirstOrDefault();
      return found == null ? null : new WorkspaceInfo(found.workspace);
    }

    internal void Add(Workspace workspace)
    {
      lock (this)
      {
        XElement cache = Load();
        cache.Add(new XElement("workspace", new XAttribute("name", workspace.Name), new XAttribute("owner", workspace.OwnerName),
                               new XAttribute("server", workspace.VersionControlServer.TeamFoundationServer.Uri),
                               workspace.Folders.Select(folder => new XElement("mapped", new XAttribute("path", folder.LocalItem)))));
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
        cache.Save(CacheFile);
      }
    }
  }
}
