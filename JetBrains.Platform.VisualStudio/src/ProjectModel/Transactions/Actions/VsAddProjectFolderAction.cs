using System.Linq;
using JetBrains.Application;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.VsIntegration.DocumentModel;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  internal class VsAddProjectFolderAction : AddFolderAction
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;

    public VsAddProjectFolderAction(IProjectFolder parentFolder, string name,
                                    ProjectModelSynchronizer projectModelSynchronizer,
                                    UnguardedCallbackMerger unguardedCallbacks,
                                    IShellLocks locks, VsDocumentManagerSynchronization vsDocumentManagerSynchronization)
      : base(parentFolder, name, null, locks)
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
      myUnguardedCallbacks = unguardedCallbacks;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
    }

    public override void Commit()
    {
      IProjectFolder parentFolder = AddedProjectFolder.ParentFolder;
      using (Locks.UsingWriteLock())
      {
        // If the parent folder has no hierarchy item nothing is added and no error is raised.
        VsHierarchyItem projectItem = myProjectModelSynchronizer.TryGetHierarchyItemByProjectItem(parentFolder, false);
        if (projectItem != null)
        {
          var projectItems = projectItem.GetProjectItems();
          myUnguardedCallbacks.ExpectUnguardedCallback(() =>
          myVsDocumentManagerSynchronization.UnguardedCallbacks.ExpectUnguardedCallback(() =>
            {
              FileSystemPath folderLocation = AddedProjectFolder.Location;
              if (folderLocation.ExistsDirectory)
              {
                // if previously the folder did not exist only a project item has been created, but no folder was created
                // on the disk, so, after creating the project item we need to call AddFromDirectory to bring the
                // existing files into the project model

                if (parentFolder.GetProject().IsWinJSProjectKind())
                {
                  // check whether the folder is empty. WinJS projects do not like and do not add the empty folder,
                  // so we have to perform the following 'trick' for WinJS folders
                  var dirInfo = folderLocation.GetChildFiles();
                  // Only an entirely empty directory is deleted and re-added as a project folder;
                  // a non-empty directory in a WinJS project is added with the files already in it.
                  if ((dirInfo.Count == 0) && (!folderLocation.GetChildDirectories().Any()))
                  {
                    folderLocation.Delete();
                    projectItems.AddFolder(AddedProjectFolder.Name, EnvDTE.Constants.vsProjectItemKindPhysicalFolder);
                  }
                  else
                    projectItems.AddFromDirectory(folderLocation.FullPath);
                }
                else
                {
                  // AddFromDirectory brings the directory and the files already in it into the
                  // project.
                  projectItems.AddFromDirectory(folderLocation.FullPath);
                }
              }
              else
                projectItems.AddFolder(AddedProjectFolder.Name,
                                       EnvDTE.Constants.vsProjectItemKindPhysicalFolder);
            }));
        }
      }
    }
  }
}
