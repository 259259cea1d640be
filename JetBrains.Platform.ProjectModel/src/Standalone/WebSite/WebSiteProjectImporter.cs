/*
 * Builds a project model project for a web site by mirroring its folder on disk. ImportProject
 * accepts only web site data. It creates the project with properties from the target framework and
 * default language, adds it to the solution at top level, and then fills it. FillProjectStructure
 * scans every file under the site folder except version control folders and walks the resulting
 * trie depth first. The appender creates a project folder for each directory and a project file
 * for each file, tracking the folder currently being filled.
 */
#region
using System;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.WebSite;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Application;
using ILogger = JetBrains.Util.ILogger;

#endregion

namespace JetBrains.ProjectModel.Standalone.WebSite
{
    public class WebSiteProjectImporter : ISpecificProjectImporter
    {
        private readonly IShellLocks myLocks;

        public WebSiteProjectImporter(IShellLocks locks)
        {
            myLocks = locks;
        }

        public IProject ImportProject(SolutionElement solutionElement, StudioProjectData projectData, PlatformID defaultPlatformId)
        {
            var webSiteProjectData = projectData as StudioWebSiteProjectData;
            // Any other project data is not handled here, and the caller gets null.
            if(webSiteProjectData == null)
                return null;

            var directory = webSiteProjectData.ProjectLocation;
            var projectProperties = WebSiteProjectPropertiesFactory.CreateWebSiteProjectProperties(webSiteProjectData.TargetFramework, webSiteProjectData.DefaultWebSiteLanguage, EmptyList<Guid>.InstanceList);

            // The project's location is the site folder combined with its own name, so
            // C:\Sites\Shop gives C:\Sites\Shop\Shop; the item tree is then filled from the folder
            // itself.
            var project = ProjectImpl.CreateProjectImpl(solutionElement, projectProperties, myLocks, webSiteProjectData.ProjectGuid, null, directory.Combine(directory.Name));
            solutionElement.AddTopLevelProject(project);
            FillProjectStructure(directory, project);
            return project;
        }

        private static void FillProjectStructure(FileSystemPath directory, ProjectImpl project)
        {
            // Includes every path under the site folder and excludes anything inside .svn, .git or
            // .hg folders at any depth.
            var scanner = new FileSystemScanner(new[] {new Pattern(directory, "**/*.*")}, new[]
                {
                    new Pattern(directory, "**/.svn/**"),
                    new Pattern(directory, "**/.git/**"),
                    new Pattern(directory, "**/.hg/**")
                });
            scanner.Scan();
            // The walk starts at the trie's root node, which is found under the empty path.
            scanner.Trie.FindTrieNode(FileSystemPath.Empty).Accept(new WebSiteProjectStructureAppender(project));
        }

        private class WebSiteProjectStructureAppender : RecursiveQualifiedNamesTrieVisitior<FileSystemEntryInfo>
        {
            private readonly ProjectImpl myProject;
            /// <summary>
            /// Receives new files and subfolders. It starts as the project root, moves down when a
            /// directory is entered, and is reset after each node's children.
            /// </summary>
            private ProjectFolderImpl myCurrentFolder;

            public WebSiteProjectStructureAppender(ProjectImpl project)
            {
                myProject = project;
                myCurrentFolder = project;
            }

            /// <summary>
            /// Nodes without data are skipped. A directory that still exists reuses a project
            /// folder at that location, or becomes a new child of the current folder named after
            /// it, and then becomes current. A file that still exists is added to the current
            /// folder.
            /// </summary>
            protected override void ProcessBeforeChildren(QualifiedNamesTrie<FileSystemEntryInfo>.ITrieNode trieNode)
            {
                base.ProcessBeforeChildren(trieNode);
                var entryInfo = trieNode.Data;
                if (entryInfo == null)
                    return;
                var path = entryInfo.Path;

                if (entryInfo.IsDirectory && path.ExistsDirectory)
                {
                    var folder = myProject.FindProjectItemByLocation(path) as IProjectFolder;
                    myCurrentFolder = (ProjectFolderImpl) (folder ?? myCurrentFolder.DoCreateFolder(new ProjectFolderPath(path.Name, FileSystemPath.Empty)));
                    return;
                }

                if (entryInfo.IsFile && path.ExistsFile)
                    myCurrentFolder.DoCreateFile(path);
            }

            /// <summary>
            /// After a node's children, the current folder becomes the project folder for the
            /// node's parent directory, unless that parent no longer exists or is the site folder
            /// itself.
            /// </summary>
            protected override void ProcessAfterChildren(QualifiedNamesTrie<FileSystemEntryInfo>.ITrieNode trieNode)
            {
                base.ProcessAfterChildren(trieNode);

                var entryInfo = trieNode.Data;
                if (entryInfo == null)
                    return;
                var parentPath = entryInfo.Path.Directory;
                if (!parentPath.ExistsDirectory || parentPath.Equals(myProject.Location.Directory))
                    return;

                var folder = myProject.FindProjectItemByLocation(parentPath) as IProjectFolder;
                if (folder == null)
                    Logger.LogError("All directories should be created beforeChildren");
                myCurrentFolder = (ProjectFolderImpl) folder;
            }
        }
    }
}
