/*
 * Presents a TFS pending change as a VcsChange. It maps item and change types onto the generic
 * enums and builds a "tfs" URI from the server URL and the server path. The local path is resolved
 * through TFSUtils. Equality compares local path, change-type name and version, and the hash uses
 * the local path alone, so equal changes hash alike.
 */
using System;
using JetBrains.Annotations;
using JetBrains.SyneLio.RemoteRun;
using Microsoft.TeamFoundation.VersionControl.Client;
using TfsChangeType = Microsoft.TeamFoundation.VersionControl.Client.ChangeType;
using TfsItemType = Microsoft.TeamFoundation.VersionControl.Client.ItemType;

namespace JetBrains.SyneLio.VSTS
{
  public class TFSChange : VcsChange, IEquatable<TFSChange>
  {
    private readonly Workspace myWorkspace;
    private readonly PendingChange myChange;
    private readonly string myServerUrl;

    public TFSChange(IDelayedCommitProvider delayedCommitProvider, Workspace workspace, PendingChange change, string serverUrl)
      : base(delayedCommitProvider)
    {
      myWorkspace = workspace;
      myChange = change;
      myServerUrl = serverUrl;
    }

    public override bool IsUnversioned
    {
      get { return false; }
    }

    public override VcsItemTypeEnum ItemType
    {
      get
      {
        // Any raises a VcsException naming the change; a value outside the three known ones raises
        // ArgumentOutOfRangeException.
        switch (myChange.ItemType)
        {
          case TfsItemType.Any:
            throw new VcsException(string.Format("Item type 'Any' received for TFS change {0}", myChange));
          case TfsItemType.File:
            return VcsItemTypeEnum.FILE;
          case TfsItemType.Folder:
            return VcsItemTypeEnum.FOLDER;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    public override VcsChangeTypeEnum ChangeType
    {
      get
      {
        // The flags are tested in this order and the first match wins: Add|Edit reports
        // ADDED_FILE, Rename|Edit RENAMED_FILE, Edit|Delete CHANGED_FILE; Undelete counts as an
        // add, Branch as a rename and Merge as an edit.
        if (TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Undelete) || TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Add))
          return VcsChangeTypeEnum.ADDED_FILE;
        if (TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Rename) || TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Branch))
          return VcsChangeTypeEnum.RENAMED_FILE;
        if (TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Edit) || TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Merge))
          return VcsChangeTypeEnum.CHANGED_FILE;
        if (TFSUtils.IsDefined(myChange.ChangeType, TfsChangeType.Delete))
          return VcsChangeTypeEnum.REMOVED_FILE;
        // Reached only when none of the tested flags is set.
        return VcsChangeTypeEnum.UNKNOWN;
      }
    }

    public PendingChange Change
    {
      get { return myChange; }
    }

    public override VcsUri Uri
    {
      // Scheme "tfs", with the server URL and the change's server item as the remaining parts.
      get { return VcsUri.Create("tfs", myServerUrl, myChange.ServerItem); }
    }

    [NotNull]
    public override string FilePath
    {
      get { return TFSUtils.GetFilePath(myWorkspace, myChange).FullPath; }
    }

    public override string ChangeTypeString
    {
      get { return myChange.ChangeTypeName; }
    }

    public string ServerUrl
    {
      get { return myServerUrl; }
    }

    public override bool Equals(VcsChange other)
    {
      // The type test guards the cast and sends any other VcsChange to false.
      return other is TFSChange && Equals((TFSChange) other);
    }

    public bool Equals(TFSChange other)
    {
      // other must be non-null, as its fields are read directly; two changes to the same local
      // item with different type names or versions are not equal.
      return myChange.LocalItem == other.myChange.LocalItem &&
             myChange.ChangeTypeName == other.myChange.ChangeTypeName &&
             myChange.Version == other.myChange.Version;
    }

    protected override int GetHashCodeInternal()
    {
      // Consistent with Equals, since equal changes share LocalItem; a null local item hashes to
      // 0.
      return myChange.LocalItem != null ? myChange.LocalItem.GetHashCode() : 0;
    }
  }
}
