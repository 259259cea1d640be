/*
 * Turns a set of TFS pending changes into patch operations. BuildPatch indexes the changes by
 * server path in a path trie and walks it with a visitor. The visitor handles each node's own
 * change before its children and orders siblings so that renames come first, then the rest by
 * server path. Each change becomes an add, delete, rename or edit call on the IPatchBuilder,
 * addressed by a "tfs" VcsUri. Renames are recorded as prefix rewrite rules applied to every path
 * later turned into a URI, so the walk order decides which paths get rewritten.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.Util;
using Microsoft.TeamFoundation.VersionControl.Client;

#endregion

namespace JetBrains.SyneLio.VSTS
{
    public class TfsPatchBuilder
    {
        public void BuildPatch(IEnumerable<TFSChange> changes, IPatchBuilder patchBuilder, Workspace workspace)
        {
            FileSystemPathTrie<TFSChange> changesTrie = new FileSystemPathTrie<TFSChange>(false);

            foreach (TFSChange tfsChange in changes)
            {
                string serverItem = tfsChange.Change.ServerItem;
                // Changes without a server item cannot be placed in the trie and are left out of
                // the patch.
                if (serverItem != null)
                {
                    changesTrie[serverItem] = tfsChange;
                }
            }


            TfsChangesTrieVisitor visitor = new TfsChangesTrieVisitor(patchBuilder, workspace);
            changesTrie.FindTrieNode(string.Empty).Accept(visitor);
        }

        private class TfsChangesTrieVisitor : FileSystemPathTrie<TFSChange>.ITrieNodeVisitor
        {
            private readonly IPatchBuilder myPatchBuilder;
            private readonly Workspace myWorkspace;
            /// <summary>
            /// Maps a renamed source path to its target; it is filled by RegisterRename as renames
            /// are visited and read by every GetUri call after that.
            /// </summary>
            private readonly IDictionary<string, string> myRenameRules = new Dictionary<string, string>();

            public TfsChangesTrieVisitor(IPatchBuilder patchBuilder, Workspace workspace)
            {
                myPatchBuilder = patchBuilder;
                myWorkspace = workspace;
            }

            public void Visit(FileSystemPathTrie<TFSChange>.ITrieNode trieNode)
            {
                // Trie nodes that only lead to deeper paths have no change of their own and are
                // just traversed.
                TFSChange tfsChange = trieNode.Data;
                if (tfsChange != null)
                {
                    ProcessChange(tfsChange);
                }

                // The descending sort with TfsChangesForPatchComparer visits rename siblings first
                // and data-less nodes last; among the rest, server paths come in ascending order,
                // e.g. $/a/x before $/a/y.
                foreach (FileSystemPathTrie<TFSChange>.TrieEntry childPair in trieNode.GetChildren().OrderByDescending(node => node.TrieNode.Data, new TfsChangesForPatchComparer()))
                {
                    Visit(childPair.TrieNode);
                }
            }

            private void ProcessChange(TFSChange tfsChange)
            {
                string serverUrl = tfsChange.ServerUrl;
                PendingChange pendingChange = tfsChange.Change;

                string localPath = TFSUtils.GetFilePath(myWorkspace, pendingChange).FullPath;
                var vcsUri = GetUri(serverUrl, pendingChange.ServerItem);
                // Only a pure Merge matches here; a merge combined with other flags falls through
                // to the checks below.
                if (pendingChange.IsAdd || pendingChange.IsUndelete || pendingChange.IsBranch || pendingChange.ChangeType == ChangeType.Merge)
                {
                    switch (pendingChange.ItemType)
                    {
                        case ItemType.File:
                            myPatchBuilder.AddFile(vcsUri, localPath);
                            return;
                        case ItemType.Folder:
                            myPatchBuilder.AddDir(vcsUri);
                            return;
                    }
                }

                if (pendingChange.IsDelete)
                {
                    switch (pendingChange.ItemType)
                    {
                        case ItemType.File:
                            myPatchBuilder.Delete(vcsUri);
                            return;
                        case ItemType.Folder:
                            myPatchBuilder.Delete(vcsUri);
                            return;
                    }
                }

                // The rule is registered after this change's own URI was built, and break rather
                // than return lets a rename that is also an edit reach EditFile below.
                if (pendingChange.IsRename)
                {
                    var sourceVcsUri = GetUri(serverUrl, pendingChange.SourceServerItem);
                    RegisterRename(pendingChange.SourceServerItem, pendingChange.ServerItem);

                    switch (pendingChange.ItemType)
                    {
                        case ItemType.File:
                            myPatchBuilder.RenameFile(sourceVcsUri, vcsUri);
                            break;
                        case ItemType.Folder:
                            myPatchBuilder.RenameDir(sourceVcsUri, vcsUri);
                            break;
                    }
                }

                if (pendingChange.IsEdit)
                {
                    switch (pendingChange.ItemType)
                    {
                        case ItemType.Folder:
                            // Editing a folder is rejected as invalid input; a change that matches
                            // none of these branches produces no patch call at all.
                            throw new ArgumentOutOfRangeException("tfsChange", string.Format("'Edit' tfs pending change is incorrect for directory. Path: {0}", localPath));
                        case ItemType.File:
                            myPatchBuilder.EditFile(vcsUri, localPath);
                            return;
                    }
                }
            }

            [NotNull]
            private VcsUri GetUri([NotNull] string serverUrl, [NotNull] string serverItem)
            {
                // Both parts are required; an empty value throws before any URI is built, even for
                // change kinds that would produce no patch call.
                if (StringUtil.IsEmpty(serverUrl))
                {
                    throw new ArgumentNullException("serverUrl");
                }
                if (StringUtil.IsEmpty(serverItem))
                {
                    throw new ArgumentNullException("serverItem");
                }

                return VcsUri.Create("tfs", serverUrl, ApplyRenameRules(serverItem));
            }

            private void RegisterRename(string sourceServerItem, string serverItem)
            {
                // Both paths are first rewritten by earlier rules, so nested renames chain;
                // Dictionary.Add throws if the same source path is registered twice.
                myRenameRules.Add(ApplyRenameRules(sourceServerItem), ApplyRenameRules(serverItem));
            }

            private string ApplyRenameRules([NotNull] string path)
            {
                if (StringUtil.IsEmpty(path))
                {
                    throw new ArgumentNullException("path");
                }

                foreach (KeyValuePair<string, string> renamePair in myRenameRules)
                {
                    var key = renamePair.Key;
                    // Only strict prefixes are rewritten, so the renamed item itself keeps its own
                    // name in its rename entry. The prefix test requires a separator after the key,
                    // so siblings such as "$/ab" are not matched under "$/a".
                    if (path != key && path.StartsWith(key + "/"))
                    {
                        // With the rule $/a -> $/b, "$/a/c.txt" becomes "$/b/c.txt"; later rules
                        // in the loop see the already rewritten path.
                        path = path.Replace(key, renamePair.Value);
                    }
                }

                return path;
            }
        }

        private class TfsChangesForPatchComparer : IComparer<TFSChange>
        {
            public int Compare(TFSChange x, TFSChange y)
            {
                PendingChange xChange = x == null ? null : x.Change;
                PendingChange yChange = y == null ? null : y.Change;

                if ((xChange == null) && (yChange == null))
                {
                    return 0;
                }

                if ((xChange == null) || (yChange == null))
                {
                    // A change sorts above a missing one, so the descending sort places nodes with
                    // data before those without.
                    return xChange != null
                               ? 1
                               : -1;
                }

                if (xChange.IsRename && !yChange.IsRename)
                {
                    return 1;
                }

                if (!xChange.IsRename && yChange.IsRename)
                {
                    return -1;
                }

                // Negated so that the descending sort yields ascending server paths.
                return -string.Compare(xChange.ServerItem, yChange.ServerItem, StringComparison.InvariantCulture);
            }
        }
    }
}
