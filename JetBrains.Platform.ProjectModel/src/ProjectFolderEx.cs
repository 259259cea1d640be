/*
 * Filters the solution's project items at a location down to those under a given folder.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
    public static class ProjectFolderEx
    {
        public static IEnumerable<IProjectItem> FindProjectItemsByLocation([NotNull] this IProjectFolder folder, FileSystemPath location)
        {
            // An item is kept only if the folder occurs in its path chain.
            return folder.GetSolution().FindProjectItemsByLocation(location).Where(item => item.GetPathChain().Contains(folder));
        }
    }
}
