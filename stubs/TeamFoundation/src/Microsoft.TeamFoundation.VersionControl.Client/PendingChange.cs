// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A change recorded in a workspace (or a shelveset) and not checked in yet. Kept as
  /// &lt;change change="Rename, Edit" item-type="File" server="$/P/b.cs" source="$/P/a.cs" local="..." source-local="..."
  /// version="3" hash="&lt;hash of the version got&gt;" hash-upload="&lt;hash of the shelved content&gt;"/&gt;; contents are files
  /// named by their MD5 hash (in the server's content/ folder, a shelveset's in the shelveset's folder).
  /// </summary>
  public class PendingChange
  {
    private readonly XElement myData;
    private readonly string myShelvesetFolder;

    internal PendingChange(VersionControlServer server, XElement data, string shelvesetFolder)
    {
      VersionControlServer = server;
      myData = data;
      myShelvesetFolder = shelvesetFolder;
    }

    internal static XElement Create(ChangeType changeType, ItemType itemType, string serverItem, string localItem, XElement have)
    {
      return new XElement("change", new XAttribute("change", changeType), new XAttribute("item-type", itemType), new XAttribute("server", serverItem),
                          localItem == null ? null : new XAttribute("local", localItem),
                          new XAttribute("version", have == null ? 0 : (int) have.Attribute("version")), have == null ? null : have.Attribute("hash"));
    }

    internal XElement Data
    {
      get { return myData; }
    }

    public VersionControlServer VersionControlServer { get; private set; }

    public ChangeType ChangeType
    {
      get { return (ChangeType) Enum.Parse(typeof (ChangeType), (string) myData.Attribute("change")); }
    }

    public string ChangeTypeName
    {
      get { return ChangeType.ToString().ToLowerInvariant(); }
    }

    public ItemType ItemType
    {
      get { return (ItemType) Enum.Parse(typeof (ItemType), (string) myData.Attribute("item-type")); }
    }

    public string ServerItem
    {
      get { return (string) myData.Attribute("server"); }
    }

    /// <summary>
    /// The server item before the rename; null for a change that is no rename.
    /// </summary>
    public string SourceServerItem
    {
      get { return (string) myData.Attribute("source"); }
    }

    /// <summary>
    /// Null for a delete.
    /// </summary>
    public string LocalItem
    {
      get { return (string) myData.Attribute("local"); }
    }

    public string SourceLocalItem
    {
      get { return (string) myData.Attribute("source-local"); }
    }

    /// <summary>
    /// The version (changeset number) of the item the change was made on; 0 for an add.
    /// </summary>
    public int Version
    {
      get { return (int) myData.Attribute("version"); }
    }

    /// <summary>
    /// The MD5 hash of the shelved content; empty for a change that is not shelved or has no content.
    /// </summary>
    public byte[] UploadHashValue
    {
      get
      {
        string hash = (string) myData.Attribute("hash-upload") ?? "";
        return Enumerable.Range(0, hash.Length / 2).Select(i => Convert.ToByte(hash.Substring(i * 2, 2), 16)).ToArray();
      }
    }

    public bool IsAdd { get { return Is(ChangeType.Add); } }

    public bool IsEdit { get { return Is(ChangeType.Edit); } }

    public bool IsDelete { get { return Is(ChangeType.Delete); } }

    public bool IsRename { get { return Is(ChangeType.Rename); } }

    public bool IsUndelete { get { return Is(ChangeType.Undelete); } }

    public bool IsBranch { get { return Is(ChangeType.Branch); } }

    /// <summary>
    /// Whether the local item is gone from the disk.
    /// </summary>
    public bool IsLocalItemDelete
    {
      get { return LocalItem == null || !File.Exists(LocalItem) && !Directory.Exists(LocalItem); }
    }

    private bool Is(ChangeType type)
    {
      return (ChangeType & type) == type;
    }

    /// <summary>
    /// Writes the content of the version the change was made on.
    /// </summary>
    public void DownloadBaseFile(string localFileName)
    {
      VersionControlServer.Download((string) myData.Attribute("hash"), VersionControlServer.Folder("content"), localFileName, ServerItem);
    }

    public void DownloadShelvedFile(string localFileName)
    {
      VersionControlServer.Download((string) myData.Attribute("hash-upload"), myShelvesetFolder, localFileName, ServerItem);
    }
  }
}
