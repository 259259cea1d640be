// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.VersionControl.Common;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A workspace: server folders mapped to local folders, the versions of the server's items it has and its pending
  /// changes, all kept in its state file workspaces/&lt;name&gt;;&lt;owner&gt;.xml in the server's folder
  /// (&lt;folder server local/&gt;, &lt;have server type version hash/&gt;, &lt;change .../&gt;). Made by
  /// VersionControlServer.CreateWorkspace; changes are recorded with PendAdd, PendEdit, PendDelete and PendRename.
  /// </summary>
  public class Workspace
  {
    private static readonly StringComparison ourLocalComparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly string myFile;

    internal Workspace(VersionControlServer server, string file)
    {
      VersionControlServer = server;
      myFile = file;
      XElement state = Load();
      Name = (string) state.Attribute("name");
      OwnerName = (string) state.Attribute("owner");
      Computer = (string) state.Attribute("computer");
      Comment = (string) state.Attribute("comment");
    }

    public VersionControlServer VersionControlServer { get; private set; }

    public string Name { get; private set; }

    public string OwnerName { get; private set; }

    public string Computer { get; private set; }

    public string Comment { get; private set; }

    private XElement Load()
    {
      return XElement.Load(myFile);
    }

    private void Save(XElement state)
    {
      state.Save(myFile);
    }

    public WorkingFolder[] Folders
    {
      get { return Load().Elements("folder").Select(folder => new WorkingFolder((string) folder.Attribute("server"), (string) folder.Attribute("local"))).ToArray(); }
    }

    internal static bool IsLocalSubItem(string path, string folder)
    {
      folder = folder.TrimEnd(Path.DirectorySeparatorChar);
      return string.Equals(path, folder, ourLocalComparison) || path.StartsWith(folder + Path.DirectorySeparatorChar, ourLocalComparison);
    }

    /// <summary>
    /// The server item a local path is mapped to (by the innermost mapping), or null.
    /// </summary>
    internal string GetServerItemForLocalItem(string localItem)
    {
      localItem = Path.GetFullPath(localItem);
      WorkingFolder folder = Folders.Where(f => IsLocalSubItem(localItem, f.LocalItem)).OrderByDescending(f => f.LocalItem.Length).FirstOrDefault();
      if (folder == null)
        return null;
      string relative = localItem.Substring(folder.LocalItem.TrimEnd(Path.DirectorySeparatorChar).Length).Trim(Path.DirectorySeparatorChar);
      return VersionControlPath.Combine(folder.ServerItem, relative.Replace(Path.DirectorySeparatorChar, '/'));
    }

    public string GetLocalItemForServerItem(string serverItem)
    {
      WorkingFolder folder = Folders.Where(f => VersionControlPath.IsSubItem(serverItem, f.ServerItem)).OrderByDescending(f => f.ServerItem.Length).FirstOrDefault();
      if (folder == null)
        throw new InvalidOperationException("The item " + serverItem + " is not mapped in the workspace " + Name + ".");
      string relative = serverItem.TrimEnd('/').Substring(folder.ServerItem.TrimEnd('/').Length).Trim('/');
      return relative.Length == 0 ? folder.LocalItem : Path.Combine(folder.LocalItem, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    private string ToServerItem(string localItem)
    {
      string serverItem = GetServerItemForLocalItem(localItem);
      if (serverItem == null)
        throw new InvalidOperationException("The path " + localItem + " is not mapped in the workspace " + Name + ".");
      return serverItem;
    }

    private static XElement Find(XElement state, string kind, string serverItem)
    {
      return serverItem == null ? null : state.Elements(kind).FirstOrDefault(e => VersionControlPath.Equals((string) e.Attribute("server"), serverItem));
    }

    private static XElement Have(XElement state, string serverItem)
    {
      XElement have = Find(state, "have", serverItem);
      if (have == null)
        throw new InvalidOperationException("The item " + serverItem + " is not in the workspace.");
      return have;
    }

    private static ItemType TypeOf(XElement item)
    {
      return (ItemType) Enum.Parse(typeof (ItemType), (string) item.Attribute("type"));
    }

    private PendingChange Pending(XElement change)
    {
      return new PendingChange(VersionControlServer, change, null);
    }

    public PendingChange[] GetPendingChanges()
    {
      return Load().Elements("change").Select(Pending).ToArray();
    }

    public PendingChange[] GetPendingChanges(string item, RecursionType recursion)
    {
      ItemSpec[] specs = {new ItemSpec(item, recursion)};
      return GetPendingChanges().Where(change => ItemSpec.Covers(specs, change, this)).ToArray();
    }

    /// <summary>
    /// Records the add of a local file or folder the workspace does not have; gives the number of changes recorded.
    /// </summary>
    public int PendAdd(string path)
    {
      path = Path.GetFullPath(path);
      string serverItem = ToServerItem(path);
      XElement state = Load();
      if (Find(state, "change", serverItem) != null || Find(state, "have", serverItem) != null)
        return 0;
      if (!File.Exists(path) && !Directory.Exists(path))
        throw new FileNotFoundException("There is no " + path + " to add.", path);
      state.Add(PendingChange.Create(ChangeType.Add, Directory.Exists(path) ? ItemType.Folder : ItemType.File, serverItem, path, null));
      Save(state);
      return 1;
    }

    /// <summary>
    /// Records the edit of a file the workspace has; an added or edited file keeps its change, a renamed one is also edited.
    /// </summary>
    public int PendEdit(string path)
    {
      path = Path.GetFullPath(path);
      string serverItem = ToServerItem(path);
      XElement state = Load();
      XElement change = Find(state, "change", serverItem);
      if (change != null)
      {
        PendingChange pending = Pending(change);
        if (pending.IsAdd || pending.IsEdit)
          return 0;
        if (pending.IsDelete)
          throw new InvalidOperationException("The item " + serverItem + " is deleted.");
        change.SetAttributeValue("change", pending.ChangeType | ChangeType.Edit);
      }
      else
      {
        XElement have = Have(state, serverItem);
        if (TypeOf(have) != ItemType.File)
          throw new InvalidOperationException("The folder " + serverItem + " cannot be edited.");
        state.Add(PendingChange.Create(ChangeType.Edit, ItemType.File, serverItem, path, have));
      }
      Save(state);
      return 1;
    }

    /// <summary>
    /// Records the delete of an item the workspace has and deletes it from the disk.
    /// </summary>
    public int PendDelete(string path)
    {
      path = Path.GetFullPath(path);
      string serverItem = ToServerItem(path);
      XElement state = Load();
      if (Find(state, "change", serverItem) != null)
        throw new InvalidOperationException("The item " + serverItem + " has a pending change already.");
      XElement have = Have(state, serverItem);
      state.Add(PendingChange.Create(ChangeType.Delete, TypeOf(have), serverItem, null, have));
      DeleteLocal(path);
      Save(state);
      return 1;
    }

    /// <summary>
    /// Records the rename of an item and moves it on the disk; an added item just moves.
    /// </summary>
    public int PendRename(string oldPath, string newPath)
    {
      oldPath = Path.GetFullPath(oldPath);
      newPath = Path.GetFullPath(newPath);
      string oldItem = ToServerItem(oldPath), newItem = ToServerItem(newPath);
      XElement state = Load();
      XElement change = Find(state, "change", oldItem);
      if (change == null)
      {
        XElement have = Have(state, oldItem);
        change = PendingChange.Create(ChangeType.Rename, TypeOf(have), newItem, newPath, have);
        change.Add(new XAttribute("source", oldItem), new XAttribute("source-local", oldPath));
        state.Add(change);
      }
      else
      {
        PendingChange pending = Pending(change);
        if (pending.IsDelete)
          throw new InvalidOperationException("The item " + oldItem + " is deleted.");
        if (!pending.IsAdd && !pending.IsRename)
        {
          change.SetAttributeValue("change", pending.ChangeType | ChangeType.Rename);
          change.SetAttributeValue("source", oldItem);
          change.SetAttributeValue("source-local", oldPath);
        }
        change.SetAttributeValue("server", newItem);
        change.SetAttributeValue("local", newPath);
      }
      Move(oldPath, newPath);
      Save(state);
      return 1;
    }

    private static void Move(string from, string to)
    {
      if (string.Equals(from, to, ourLocalComparison))
        return;
      Directory.CreateDirectory(Path.GetDirectoryName(to));
      if (Directory.Exists(from))
        Directory.Move(from, to);
      else
        File.Move(from, to);
    }

    private static void DeleteLocal(string path)
    {
      if (Directory.Exists(path))
        Directory.Delete(path, true);
      else if (File.Exists(path))
        File.Delete(path);
    }

    /// <summary>
    /// Takes the changes back: a renamed item moves back, an edited or deleted one gets the content of the version the
    /// workspace has; an added file stays on the disk. Gives the number of changes taken back.
    /// </summary>
    public int Undo(PendingChange[] changes)
    {
      XElement state = Load();
      int count = 0;
      foreach (PendingChange given in changes)
      {
        XElement change = Find(state, "change", given.ServerItem);
        if (change == null)
          continue;
        PendingChange pending = Pending(change);
        if (pending.IsRename && (File.Exists(pending.LocalItem) || Directory.Exists(pending.LocalItem)))
          Move(pending.LocalItem, pending.SourceLocalItem);
        if (pending.IsEdit || pending.IsDelete)
          foreach (XElement have in state.Elements("have").Where(have => VersionControlPath.IsSubItem((string) have.Attribute("server"), pending.SourceServerItem ?? pending.ServerItem)))
          {
            string local = GetLocalItemForServerItem((string) have.Attribute("server"));
            if (TypeOf(have) == ItemType.Folder)
              Directory.CreateDirectory(local);
            else
              VersionControlServer.Download((string) have.Attribute("hash"), VersionControlServer.Folder("content"), local, (string) have.Attribute("server"));
          }
        change.Remove();
        count++;
      }
      Save(state);
      return count;
    }

    public CheckinEvaluationResult EvaluateCheckin(CheckinEvaluationOptions options, PendingChange[] allChanges, PendingChange[] changes, string comment,
                                                   CheckinNote checkinNote, WorkItemCheckinInfo[] workItemChanges)
    {
      var conflicts = new List<CheckinConflict>();
      var noteFailures = new List<CheckinNoteFailure>();
      var policyFailures = new List<PolicyFailure>();
      Dictionary<string, XElement> items = VersionControlServer.LoadItems();
      if ((options & CheckinEvaluationOptions.Conflicts) != 0)
        conflicts.AddRange(changes.Select(change => GetConflict(change, items)).Where(conflict => conflict != null));

      TeamProject[] projects = changes.Select(change => VersionControlPath.GetTeamProjectName(change.ServerItem)).Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(name => new TeamProject(VersionControlServer, name)).ToArray();
      if ((options & CheckinEvaluationOptions.Notes) != 0)
        foreach (CheckinNoteFieldDefinition field in projects.SelectMany(project => project.GetCheckinNoteFields()).Where(field => field.Required))
          if (checkinNote == null || !checkinNote.Values.Any(value => value.Name == field.Name && !string.IsNullOrWhiteSpace(value.Value)))
            noteFailures.Add(new CheckinNoteFailure("The check-in note '" + field.Name + "' is required."));
      // Only the "comment" and "work-items" policies are checked in this stub, each by a fixed
      // rule written here, and any other name is reported as not installed. The library instead
      // runs the policy plug-ins that the team project defines.
      if ((options & CheckinEvaluationOptions.Policies) != 0)
        foreach (string policy in projects.SelectMany(project => project.Policies).Distinct())
        {
          if (policy == "comment")
          {
            if (string.IsNullOrWhiteSpace(comment))
              policyFailures.Add(new PolicyFailure("Please provide some comments about your check-in."));
          }
          else if (policy == "work-items")
          {
            if (workItemChanges == null || workItemChanges.All(info => info.CheckinAction == WorkItemCheckinAction.None))
              policyFailures.Add(new PolicyFailure("You must associate this check-in with one or more work items."));
          }
          else
            policyFailures.Add(new PolicyFailure("The check-in policy '" + policy + "' is not installed."));
        }
      return new CheckinEvaluationResult(conflicts.ToArray(), noteFailures.ToArray(), policyFailures.ToArray());
    }

    private static int LatestVersion(PendingChange change, Dictionary<string, XElement> items)
    {
      XElement item;
      return items.TryGetValue(change.SourceServerItem ?? change.ServerItem, out item) ? (int) item.Attribute("version") : 0;
    }

    /// <summary>
    /// An add or a rename's target must be free on the server; any other change must be made on the latest version of
    /// an item the server still has.
    /// </summary>
    private static CheckinConflict GetConflict(PendingChange change, Dictionary<string, XElement> items)
    {
      if ((change.IsAdd || change.IsRename) && items.ContainsKey(change.ServerItem))
        return new CheckinConflict(change.ServerItem, "The item " + change.ServerItem + " already exists on the server.");
      if (change.IsAdd)
        return null;
      int latest = LatestVersion(change, items);
      if (latest == 0)
        return new CheckinConflict(change.ServerItem, "The item " + (change.SourceServerItem ?? change.ServerItem) + " has been deleted on the server.");
      if (latest > change.Version)
        return new CheckinConflict(change.ServerItem, "The item " + change.ServerItem + " has been changed on the server (version " + latest + ") since version " + change.Version + ".");
      return null;
    }

    /// <summary>
    /// The pending changes (in the paths or, recursive, below them) made on an older version than the server's latest.
    /// </summary>
    public Conflict[] QueryConflicts(string[] pathFilters, bool recursive)
    {
      ItemSpec[] specs = ItemSpec.FromStrings(pathFilters, recursive ? RecursionType.Full : RecursionType.None);
      Dictionary<string, XElement> items = VersionControlServer.LoadItems();
      return GetPendingChanges().Where(change => !change.IsAdd && ItemSpec.Covers(specs, change, this) && LatestVersion(change, items) > change.Version)
        .Select(change => new Conflict(change.ServerItem)).ToArray();
    }

    /// <summary>
    /// AcceptYours keeps the local change and makes it a change of the server's latest version.
    /// </summary>
    public void ResolveConflict(Conflict conflict)
    {
      XElement state = Load();
      XElement change = Find(state, "change", conflict.ServerItem);
      XElement item;
      // Only AcceptYours is carried out in this stub. Any other resolution, a conflict with no
      // pending change, or an item the server no longer has returns without doing anything,
      // whereas the library also carries out the other resolutions, such as AcceptTheirs.
      if (conflict.Resolution != Resolution.AcceptYours || change == null ||
          !VersionControlServer.LoadItems().TryGetValue(Pending(change).SourceServerItem ?? conflict.ServerItem, out item))
        return;
      change.SetAttributeValue("version", (int) item.Attribute("version"));
      change.SetAttributeValue("hash", (string) item.Attribute("hash"));
      SetHave(state, item);
      Save(state);
    }

    private static void SetHave(XElement state, XElement item)
    {
      XElement have = Find(state, "have", (string) item.Attribute("server"));
      if (have != null)
        have.Remove();
      state.Add(new XElement(item) {Name = "have"});
    }

    /// <summary>
    /// Checks the changes in as a new changeset, recorded as changesets/&lt;number&gt;.xml with the comment, notes, policy
    /// override and work items: the files' contents and new versions go to the server (with the folders above them;
    /// the first item below $/&lt;name&gt; makes the team project), the workspace has the new versions and the changes are no
    /// longer pending. Work items to resolve become "Resolved". Conflicts, missing required notes, and failed policies
    /// without an override refuse it (CheckinException). Gives the changeset number (0: nothing to check in).
    /// </summary>
    public int CheckIn(PendingChange[] changes, string comment, CheckinNote checkinNote, WorkItemCheckinInfo[] workItemChanges, PolicyOverrideInfo policyOverride)
    {
      XElement state = Load();
      PendingChange[] pending = changes.Select(change => Find(state, "change", change.ServerItem)).Where(change => change != null).Distinct().Select(Pending).ToArray();
      if (pending.Length == 0)
        return 0;
      CheckinEvaluationResult evaluation = EvaluateCheckin(CheckinEvaluationOptions.All, pending, pending, comment, checkinNote, workItemChanges);
      if (evaluation.Conflicts.Length > 0)
        throw new CheckinException("The check-in has conflicts: " + string.Join(" ", evaluation.Conflicts.Select(conflict => conflict.Message)), evaluation.Conflicts);
      string refusal = string.Join(" ", evaluation.NoteFailures.Select(failure => failure.Message)
                                                  .Concat(policyOverride == null ? evaluation.PolicyFailures.Select(failure => failure.Message) : new string[0]));
      if (refusal.Length > 0)
        throw new CheckinException("The check-in is refused: " + refusal, new CheckinConflict[0]);

      Dictionary<string, XElement> items = VersionControlServer.LoadItems();
      string changesets = VersionControlServer.Folder("changesets");
      int id = Directory.GetFiles(changesets, "*.xml").Length + 1;
      foreach (PendingChange change in pending)
      {
        if (change.IsRename)
          MoveItems(items, state, change.SourceServerItem, change.ServerItem);
        if (change.IsDelete)
          RemoveItems(items, state, change.ServerItem);
        else
          CommitItem(items, state, change, id);
        change.Data.Remove();
      }
      VersionControlServer.SaveItems(items);
      Save(state);

      new XElement("changeset", new XAttribute("id", id), new XAttribute("owner", OwnerName), new XAttribute("workspace", Name), new XAttribute("date", DateTime.Now),
                   new XAttribute("comment", comment ?? ""),
                   policyOverride == null ? null : new XElement("policy-override", new XAttribute("comment", policyOverride.Comment ?? ""),
                                                                (policyOverride.PolicyFailures ?? new PolicyFailure[0]).Select(failure => new XElement("failure", failure.Message))),
                   CheckinNote.ToXml(checkinNote), WorkItemCheckinInfo.ToXml(workItemChanges),
                   pending.Select(change => new XElement("change", new XAttribute("change", change.ChangeType), new XAttribute("server", change.ServerItem),
                                                         change.SourceServerItem == null ? null : new XAttribute("source", change.SourceServerItem))))
        .Save(Path.Combine(changesets, id + ".xml"));

      foreach (WorkItemCheckinInfo info in (workItemChanges ?? new WorkItemCheckinInfo[0]).Where(info => info.CheckinAction == WorkItemCheckinAction.Resolve))
      {
        info.WorkItem.State = "Resolved";
        info.WorkItem.Save();
      }
      return id;
    }

    private void CommitItem(Dictionary<string, XElement> items, XElement state, PendingChange change, int id)
    {
      for (string folder = VersionControlPath.GetFolderName(change.ServerItem); folder != VersionControlPath.RootFolder && !items.ContainsKey(folder); folder = VersionControlPath.GetFolderName(folder))
        SetItem(items, state, new XElement("item", new XAttribute("server", folder), new XAttribute("type", ItemType.Folder), new XAttribute("version", id)));
      SetItem(items, state, new XElement("item", new XAttribute("server", change.ServerItem), new XAttribute("type", change.ItemType), new XAttribute("version", id),
                                         change.ItemType == ItemType.File ? new XAttribute("hash", VersionControlServer.StoreContent(change.LocalItem, VersionControlServer.Folder("content"))) : null));
      VersionControlServer.Folder(Path.Combine("projects", VersionControlPath.GetTeamProjectName(change.ServerItem)));
    }

    private static void SetItem(Dictionary<string, XElement> items, XElement state, XElement item)
    {
      items[(string) item.Attribute("server")] = item;
      SetHave(state, item);
    }

    private static void MoveItems(Dictionary<string, XElement> items, XElement state, string from, string to)
    {
      foreach (string path in items.Keys.Where(path => VersionControlPath.IsSubItem(path, from)).ToList())
      {
        XElement item = items[path];
        items.Remove(path);
        item.SetAttributeValue("server", to + path.Substring(from.Length));
        items[(string) item.Attribute("server")] = item;
      }
      foreach (XElement have in state.Elements("have").Where(have => VersionControlPath.IsSubItem((string) have.Attribute("server"), from)))
        have.SetAttributeValue("server", to + ((string) have.Attribute("server")).Substring(from.Length));
    }

    private static void RemoveItems(Dictionary<string, XElement> items, XElement state, string serverItem)
    {
      foreach (string path in items.Keys.Where(path => VersionControlPath.IsSubItem(path, serverItem)).ToList())
        items.Remove(path);
      state.Elements("have").Where(have => VersionControlPath.IsSubItem((string) have.Attribute("server"), serverItem)).Remove();
    }

    /// <summary>
    /// Stores the changes, with their files' contents, as the shelveset (Replace: over one of that name and owner); the
    /// changes stay pending in the workspace.
    /// </summary>
    public void Shelve(Shelveset shelveset, PendingChange[] changes, ShelvingOptions options)
    {
      string existing = VersionControlServer.ShelvesetFolders(shelveset.Name, shelveset.OwnerName).FirstOrDefault();
      if (existing != null)
      {
        if ((options & ShelvingOptions.Replace) == 0)
          throw new InvalidOperationException("The shelveset " + shelveset.Name + ";" + shelveset.OwnerName + " already exists.");
        Directory.Delete(existing, true);
      }
      string folder = Directory.CreateDirectory(VersionControlServer.ShelvesetFolder(shelveset.Name, shelveset.OwnerName)).FullName;
      XElement state = Load();
      XElement data = shelveset.ToXml();
      foreach (XElement change in changes.Select(change => Find(state, "change", change.ServerItem)).Where(change => change != null).Distinct())
      {
        var shelved = new XElement(change);
        string local = (string) change.Attribute("local");
        if (local != null && File.Exists(local))
          shelved.SetAttributeValue("hash-upload", VersionControlServer.StoreContent(local, folder));
        data.Add(shelved);
      }
      data.Save(Path.Combine(folder, "shelveset.xml"));
    }

    public Shelveset Unshelve(string shelvesetName, string username)
    {
      return Unshelve(shelvesetName, username, null);
    }

    /// <summary>
    /// Brings the shelved changes the specs reach (null: all) into the workspace: contents written, renamed items moved,
    /// deleted ones deleted, the changes pending. Unshelving over an item's pending change loses it: it is undone first.
    /// </summary>
    public Shelveset Unshelve(string shelvesetName, string username, ItemSpec[] itemSpecs)
    {
      string folder = VersionControlServer.ShelvesetFolders(shelvesetName, username).FirstOrDefault();
      if (folder == null)
        throw new UnshelveException("The shelveset " + shelvesetName + ";" + username + " does not exist.");
      PendingChange[] changes = VersionControlServer.ShelvedChanges(folder).Where(change => ItemSpec.Covers(itemSpecs, change, this)).ToArray();
      var items = new HashSet<string>(changes.SelectMany(change => new[] {change.ServerItem, change.SourceServerItem}).Where(item => item != null), StringComparer.OrdinalIgnoreCase);
      Undo(GetPendingChanges().Where(pending => items.Contains(pending.ServerItem)).ToArray());
      XElement state = Load();
      foreach (PendingChange shelved in changes)
      {
        string local = GetLocalItemForServerItem(shelved.ServerItem);
        string sourceLocal = shelved.SourceServerItem == null ? null : GetLocalItemForServerItem(shelved.SourceServerItem);
        if (shelved.IsDelete)
          DeleteLocal(local);
        else
        {
          if (sourceLocal != null && (File.Exists(sourceLocal) || Directory.Exists(sourceLocal)))
            Move(sourceLocal, local);
          if (shelved.ItemType == ItemType.Folder)
            Directory.CreateDirectory(local);
          else if (shelved.UploadHashValue.Length > 0)
            shelved.DownloadShelvedFile(local);
        }
        var change = new XElement(shelved.Data);
        change.SetAttributeValue("hash-upload", null);
        change.SetAttributeValue("local", shelved.IsDelete ? null : local);
        change.SetAttributeValue("source-local", sourceLocal);
        state.Add(change);
      }
      Save(state);
      return new Shelveset(VersionControlServer, XElement.Load(Path.Combine(folder, "shelveset.xml")));
    }

    public PendingSet[] QueryShelvedChanges(string shelvesetName, string shelvesetOwner, ItemSpec[] itemSpecs)
    {
      return VersionControlServer.QueryShelvedChanges(shelvesetName, shelvesetOwner, itemSpecs, this);
    }

    public PendingSet[] QueryShelvedChanges(string shelvesetName, string shelvesetOwner, ItemSpec[] itemSpecs, bool includeDownloadInfo)
    {
      // includeDownloadInfo is ignored in this stub, so it returns the same result as the overload
      // without it. In the library, that flag decides whether the changes come with information
      // for downloading their contents.
      return VersionControlServer.QueryShelvedChanges(shelvesetName, shelvesetOwner, itemSpecs, this);
    }

    /// <summary>
    /// One pending set for each workspace of that name and owner (null: any) holding pending changes the specs reach.
    /// </summary>
    public PendingSet[] QueryPendingSets(ItemSpec[] itemSpecs, string queryWorkspaceName, string queryWorkspaceOwner, bool includeDownloadInfo)
    {
      // includeDownloadInfo is ignored here too. The result depends only on the specs, the name
      // and the owner.
      return VersionControlServer.QueryWorkspaces(queryWorkspaceName, queryWorkspaceOwner)
        .Select(workspace => new PendingSet(workspace.GetPendingChanges().Where(change => ItemSpec.Covers(itemSpecs, change, workspace)).ToArray()))
        .Where(set => set.PendingChanges.Length > 0).ToArray();
    }

    /// <summary>
    /// The team projects (first folders below $/) the local paths are mapped into.
    /// </summary>
    public TeamProject[] GetTeamProjectsForLocalPaths(string[] localPaths)
    {
      return localPaths.Select(GetServerItemForLocalItem).Where(item => item != null).Select(VersionControlPath.GetTeamProjectName).Where(name => name.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase).Select(name => new TeamProject(VersionControlServer, name)).ToArray();
    }
  }
}
