/*
 * Static helpers shared by the TFS integration. They extract TFS pending changes from generic
 * change lists, build shelveset names and server URLs, check delayed-commit data, and decide
 * whether a local pending change matches a shelved one. The match check compares server paths,
 * change types and item types. For non-deleted files it also compares a checksum of the local file
 * with the hash recorded for the shelved upload.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.IO;
using JetBrains.SyneLio.Utils.StringFormatting;
using JetBrains.Util;
using Microsoft.TeamFoundation.VersionControl.Client;
using StringUtil = JetBrains.Util.StringUtil;

#endregion

namespace JetBrains.SyneLio.VSTS
{
    public static class TFSUtils
    {
        [NotNull]
        public static PendingChange[] ToPendingChanges(this IEnumerable<VcsChange> changes)
        {
            // Changes that are not TFSChange instances are dropped without error.
            return changes.Where(vcsChange => vcsChange is TFSChange).Cast<TFSChange>().Select(vcsChange => vcsChange.Change).ToArray();
        }

        public static bool HasTfsCommit(ICommitParameters parameters)
        {
            // True only when committing is allowed and at least one pending change is a TFS
            // change.
            return parameters.IsCommitPossible && !CollectionUtil.IsEmpty(parameters.PendingChanges.OfType<TFSChange>());
        }

        public static string GetValidShelvesetName(string name)
        {
            // Each listed character becomes '.', then trailing spaces and dots are trimmed, e.g.
            // "fix: a/b?" becomes "fix. a.b." and then "fix. a.b".
            StringBuilder sb = new StringBuilder(name);
            sb.Replace('\"', '.');
            sb.Replace(';', '.');
            sb.Replace(':', '.');
            sb.Replace('/', '.');
            sb.Replace('\\', '.');
            sb.Replace('|', '.');
            sb.Replace('<', '.');
            sb.Replace('>', '.');
            sb.Replace('*', '.');
            sb.Replace('?', '.');
            return sb.ToString().TrimEnd(' ', '.');
        }

        [NotNull]
        public static string GetConflictsDescription(IEnumerable<CheckinConflict> conflicts)
        {
            return string.Join(Environment.NewLine, conflicts.Select(conflict => string.Format("{0}", conflict.Message)).ToArray());
        }

        [Pure]
        public static string GetTFSServerURL(Guid tfsServerGuid)
        {
            return "guid://" + tfsServerGuid + "/";
        }

        [Pure]
        public static bool IsDefined(ChangeType type, ChangeType check)
        {
            // True when every bit of check is set in type: Edit|Rename with check Rename gives
            // true, with check Edit|Add gives false, and a zero check always gives true.
            return (type & check) == check;
        }

        [AssertionMethod]
        public static void AssertCookieState([NotNull] TFSDelayedCommitCookie cookie)
        {
            // Fields are checked in this order and the first empty one throws, so only one problem
            // is reported per call.
            if (StringUtil.IsEmpty(cookie.WorkspaceName))
            {
                throw new ArgumentException("Workspace name is empty in TFS delayed commit data");
            }

            if (StringUtil.IsEmpty(cookie.ShelvesetName))
            {
                throw new ArgumentException("Shelveset name is empty in TFS delayed commit data");
            }

            if (StringUtil.IsEmpty(cookie.WorkspaceOwnerName))
            {
                throw new ArgumentException("Workspace owner name is empty in TFS delayed commit data");
            }

            if (StringUtil.IsEmpty(cookie.WorkspaceComputerName))
            {
                throw new ArgumentException("Workspace computer name is empty in TFS delayed commit data");
            }
        }

        [NotNull, Pure]
        public static FileSystemPath GetFilePath([NotNull] Workspace workspace, [NotNull] PendingChange change)
        {
            // The pending change's own local item is preferred; when it has none, the server item
            // is mapped through the workspace.
            return (change.LocalItem ?? workspace.GetLocalItemForServerItem(change.ServerItem)).ToPath();
        }

        public static bool ChangesCoincident([NotNull] PendingChange localChange, [NotNull] PendingChange shelvedChange, [NotNull] Workspace workspace)
        {
            if (localChange.ServerItem == shelvedChange.ServerItem &&
                localChange.SourceServerItem == shelvedChange.SourceServerItem &&
                localChange.ChangeType == shelvedChange.ChangeType &&
                localChange.ItemType == shelvedChange.ItemType)
            {
                // Deletes and folders carry no content to compare, so matching metadata is enough;
                // only files are compared by content.
                if (localChange.IsDelete || localChange.ItemType == ItemType.Folder || ChangedFilesCoincides(localChange, shelvedChange, workspace))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ChangedFilesCoincides([NotNull] PendingChange localChange, [NotNull] PendingChange shelvedChange, [NotNull] Workspace workspace)
        {
            string shelvedFile = Path.GetTempFileName();
            try
            {
                byte[] localChecksum = GetFilePath(workspace, localChange).FullPath.Checksum();
                byte[] shelvedChecksum = shelvedChange.UploadHashValue;

                // The checksums match only when both lengths are equal and the bytes are equal at
                // every index.
                return localChecksum.Length == shelvedChecksum.Length &&
                       !localChecksum.Where((t, i) => t != shelvedChecksum[i]).Any();
            }
            finally
            {
                Logger.CatchSilent(delegate { FileSystemUtil.DeleteFile(shelvedFile); });
            }
        }
    }
}
