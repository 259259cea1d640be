// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
// The server's version control state lives in its folder: server.xml (its guid), items.xml (each server item with its
// type, latest version and content hash), content/ (file contents named by MD5 hash), changesets/<n>.xml,
// workspaces/*.xml (mappings, the versions got, pending changes) and shelvesets/<owner>/<name>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Common;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  public class VersionControlServer
  {
    internal VersionControlServer(TeamFoundationServer server)
    {
      server.EnsureAuthenticated();
      TeamFoundationServer = server;
    }

    public TeamFoundationServer TeamFoundationServer { get; private set; }

    internal string Folder(string name)
    {
      return Directory.CreateDirectory(Path.Combine(TeamFoundationServer.Uri.LocalPath, name)).FullName;
    }

    /// <summary>
    /// Made when first asked for and kept in server.xml.
    /// </summary>
    public Guid ServerGuid
    {
      get
      {
        string file = Path.Combine(Folder(""), "server.xml");
        if (!File.Exists(file))
          new XElement("server", new XAttribute("guid", Guid.NewGuid())).Save(file);
        return (Guid) XElement.Load(file).Attribute("guid");
      }
    }

    /// <summary>
    /// The server's items by path: &lt;item server="$/P/a.cs" type="File" version="3" hash="..."/&gt;.
    /// </summary>
    internal Dictionary<string, XElement> LoadItems()
    {
      string file = Path.Combine(Folder(""), "items.xml");
      var items = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
      if (File.Exists(file))
        foreach (XElement item in XElement.Load(file).Elements("item"))
          items[(string) item.Attribute("server")] = item;
      return items;
    }

    internal void SaveItems(Dictionary<string, XElement> items)
    {
      new XElement("items", items.Keys.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).Select(path => items[path])).Save(Path.Combine(Folder(""), "items.xml"));
    }

    /// <summary>
    /// Copies the file into the folder under its MD5 hash and gives the hash.
    /// </summary>
    internal static string StoreContent(string file, string folder)
    {
      string hash;
      using (var md5 = MD5.Create())
      using (var stream = File.OpenRead(file))
        hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
      string stored = Path.Combine(folder, hash);
      if (!File.Exists(stored))
        File.Copy(file, stored);
      return hash;
    }

    internal static void Download(string hash, string folder, string localFileName, string serverItem)
    {
      if (hash == null)
        throw new InvalidOperationException("There is no content of " + serverItem + " to download.");
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFileName)));
      File.Copy(Path.Combine(folder, hash), localFileName, true);
    }

    /// <summary>
    /// Writes the latest version of the server's file.
    /// </summary>
    public void DownloadFile(string serverPath, string localFileName)
    {
      XElement item;
      LoadItems().TryGetValue(serverPath, out item);
      Download(item == null ? null : (string) item.Attribute("hash"), Folder("content"), localFileName, serverPath);
    }

    /// <summary>
    /// For each spec, the server's items it reaches and the workspace's pending items there (a local path is taken to
    /// the server through the workspace that maps it).
    /// </summary>
    public ExtendedItem[][] GetExtendedItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType)
    {
      Dictionary<string, XElement> items = LoadItems();
      return itemSpecs.Select(spec =>
      {
        Workspace workspace = VersionControlPath.IsServerItem(spec.Item) ? null : Workspaces.FirstOrDefault(w => w.GetServerItemForLocalItem(spec.Item) != null);
        if (workspace == null && !VersionControlPath.IsServerItem(spec.Item))
          return new ExtendedItem[0];
        var found = items.Values.Select(item => new {server = (string) item.Attribute("server"), type = (string) item.Attribute("type")});
        if (workspace != null)
          found = found.Concat(workspace.GetPendingChanges().Where(change => !change.IsDelete).Select(change => new {server = change.ServerItem, type = change.ItemType.ToString()}));
        return found.Where(item => (itemType == ItemType.Any || item.type == itemType.ToString()) && spec.Covers(item.server, workspace))
          .Select(item => item.server).Distinct(StringComparer.OrdinalIgnoreCase).Select(item => new ExtendedItem()).ToArray();
      }).ToArray();
    }

    private IEnumerable<Workspace> Workspaces
    {
      get { return Directory.GetFiles(Folder("workspaces"), "*.xml").Select(file => new Workspace(this, file)); }
    }

    private static string FileName(string name)
    {
      return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c));
    }

    public Workspace CreateWorkspace(string name, string owner, string comment, WorkingFolder[] mappings)
    {
      owner = owner ?? Environment.UserName;
      if (QueryWorkspaces(name, owner).Any())
        throw new InvalidOperationException("The workspace " + name + ";" + owner + " already exists.");
      string file = Path.Combine(Folder("workspaces"), FileName(name + ";" + owner) + ".xml");
      new XElement("workspace", new XAttribute("name", name), new XAttribute("owner", owner), new XAttribute("computer", Environment.MachineName),
                   new XAttribute("comment", comment ?? ""),
                   mappings.Select(folder => new XElement("folder", new XAttribute("server", folder.ServerItem), new XAttribute("local", folder.LocalItem))))
        .Save(file);
      var workspace = new Workspace(this, file);
      Workstation.Current.Add(workspace);
      return workspace;
    }

    public Workspace GetWorkspace(string workspaceName, string workspaceOwner)
    {
      Workspace workspace = QueryWorkspaces(workspaceName, workspaceOwner).FirstOrDefault();
      if (workspace == null)
        throw new InvalidOperationException("The workspace " + workspaceName + ";" + workspaceOwner + " does not exist.");
      return workspace;
    }

    /// <summary>
    /// The workspaces of that name and owner; a null name or owner matches any.
    /// </summary>
    internal IEnumerable<Workspace> QueryWorkspaces(string workspaceName, string workspaceOwner)
    {
      return Workspaces.Where(w => Matches(w.Name, workspaceName) && Matches(w.OwnerName, workspaceOwner));
    }

    private static bool Matches(string value, string wanted)
    {
      return wanted == null || string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folders of the shelvesets of that name and owner; a null name or owner matches any.
    /// </summary>
    internal IEnumerable<string> ShelvesetFolders(string shelvesetName, string shelvesetOwner)
    {
      return Directory.GetFiles(Folder("shelvesets"), "shelveset.xml", SearchOption.AllDirectories).Select(file => XElement.Load(file))
        .Where(data => Matches((string) data.Attribute("name"), shelvesetName) && Matches((string) data.Attribute("owner"), shelvesetOwner))
        .Select(data => ShelvesetFolder((string) data.Attribute("name"), (string) data.Attribute("owner")));
    }

    internal string ShelvesetFolder(string name, string owner)
    {
      return Path.Combine(Folder("shelvesets"), FileName(owner), FileName(name));
    }

    public Shelveset[] QueryShelvesets(string shelvesetName, string shelvesetOwner)
    {
      return ShelvesetFolders(shelvesetName, shelvesetOwner).Select(folder => new Shelveset(this, XElement.Load(Path.Combine(folder, "shelveset.xml")))).ToArray();
    }

    public PendingSet[] QueryShelvedChanges(Shelveset shelveset)
    {
      return QueryShelvedChanges(shelveset.Name, shelveset.OwnerName, null, null);
    }

    /// <summary>
    /// One pending set for each shelveset of that name and owner that holds changes the specs reach (null specs: all).
    /// </summary>
    internal PendingSet[] QueryShelvedChanges(string shelvesetName, string shelvesetOwner, ItemSpec[] itemSpecs, Workspace workspace)
    {
      return ShelvesetFolders(shelvesetName, shelvesetOwner)
        .Select(folder => new PendingSet(ShelvedChanges(folder).Where(change => ItemSpec.Covers(itemSpecs, change, workspace)).ToArray()))
        .Where(set => itemSpecs == null || set.PendingChanges.Length > 0).ToArray();
    }

    internal IEnumerable<PendingChange> ShelvedChanges(string folder)
    {
      return XElement.Load(Path.Combine(folder, "shelveset.xml")).Elements("change").Select(change => new PendingChange(this, change, folder));
    }

    public void DeleteShelveset(Shelveset shelveset)
    {
      DeleteShelveset(shelveset.Name, shelveset.OwnerName);
    }

    public void DeleteShelveset(string shelvesetName, string shelvesetOwner)
    {
      string folder = ShelvesetFolders(shelvesetName, shelvesetOwner).FirstOrDefault();
      if (folder == null)
        throw new InvalidOperationException("The shelveset " + shelvesetName + ";" + shelvesetOwner + " does not exist.");
      Directory.Delete(folder, true);
    }
  }
}
