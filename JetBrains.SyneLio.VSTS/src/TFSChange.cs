/*
 * Wraps one TFS pending change from a workspace as a VcsChange, which is built with the
 * delayed-commit provider. It maps the TFS item type and change-type flags onto the common enums,
 * and builds a "tfs" URI from the server URL and server path. It also resolves the local file path
 * through TFSUtils. Two changes are equal when their local item, change-type name and version
 * match, and the hash covers the same three values, so equal changes hash alike.
 */
#region

using System;
using JetBrains.Annotations;
using Microsoft.TeamFoundation.VersionControl.Client;
using JetBrains.SyneLio.RemoteRun;

#endregion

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

    /// <summary>
    /// Pending changes are reported as versioned in every case.
    /// </summary>
    public override bool IsUnversioned
    {
      get { return false; }
    }

    public override VcsItemTypeEnum ItemType
    {
      get
      {
        // Files all map to BINARY, whatever their content. Any is rejected with a VcsException,
        // and any other enum value throws ArgumentOutOfRangeException.
        switch (myChange.ItemType)
        {
          case Microsoft.TeamFoundation.VersionControl.Client.ItemType.Any:
            throw new VcsException("Item type 'Any' received for TFS change " + myChange);
          case Microsoft.TeamFoundation.VersionControl.Client.ItemType.File:
            return VcsItemTypeEnum.BINARY;
          case Microsoft.TeamFoundation.VersionControl.Client.ItemType.Folder:
            return VcsItemTypeEnum.DIRECTORY;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    public override VcsChangeTypeEnum ChangeType
    {
      get
      {
        // The checks run in a fixed order and the first match wins. A change that is both Add and
        // Edit reports ADDED, Rename plus Edit reports CHANGED, and Edit plus Delete reports
        // MODIFIED.
        if (TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Undelete) ||
            TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Add))
        {
          return VcsChangeTypeEnum.ADDED;
        }
        if (TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Rename) ||
            TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Branch))
        {
          return VcsChangeTypeEnum.CHANGED;
        }
        if (TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Edit) ||
            TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Merge))
        {
          return VcsChangeTypeEnum.MODIFIED;
        }
        if (TFSUtils.IsDefined(myChange.ChangeType, Microsoft.TeamFoundation.VersionControl.Client.ChangeType.Delete))
        {
          return VcsChangeTypeEnum.REMOVED;
        }
        // Values matching none of the tested flags fall through to NOTCHANGED.
        return VcsChangeTypeEnum.NOTCHANGED;
      }
    }

    public PendingChange Change
    {
      get { return myChange; }
    }

    public override VcsUri Uri
    {
      get { return VcsUri.Create("tfs", myServerUrl, myChange.ServerItem); }
    }

    [NotNull]
    public override string FilePath
    {
      get
      {
        // The path comes from TFSUtils using the workspace mapping, and the NotNull contract
        // promises callers a non-null string.
        return TFSUtils.GetFilePath(myWorkspace, myChange).FullPath;
      }
    }

    public override string ChangeTypeString
    {
      get { return myChange.ChangeTypeName; }
    }

    public string ServerUrl
    {
      get { return myServerUrl; }
    }

    #region IEquatable<TFSChange> Members

    public override bool Equals(VcsChange other)
    {
      // A change of any other VcsChange type is never equal to a TFSChange.
      return other is TFSChange && Equals((TFSChange)other);
    }

    public bool Equals(TFSChange other)
    {
      // Workspace and server URL are not compared, so the same local item, change-type name and
      // version seen through two servers count as equal.
      return myChange.LocalItem == other.myChange.LocalItem &&
             myChange.ChangeTypeName == other.myChange.ChangeTypeName &&
             myChange.Version == other.myChange.Version;
    }

    /// <summary>
    /// This hashes the three fields that Equals compares.
    /// </summary>
    protected override int GetHashCodeInternal()
    {
      // unchecked lets the multiply-and-add wrap on overflow instead of throwing. Each step
      // computes hash*31 + next, so values 2 and 3 give 2*31+3 = 65.
      unchecked
      {
        // A null string contributes 0, which keeps the result defined when LocalItem or
        // ChangeTypeName is missing.
        var hash = myChange.LocalItem == null ? 0 : myChange.LocalItem.GetHashCode();
        hash = hash * 31 + (myChange.ChangeTypeName == null ? 0 : myChange.ChangeTypeName.GetHashCode());
        return hash * 31 + myChange.Version.GetHashCode();
      }
    }

    #endregion
  }
}
