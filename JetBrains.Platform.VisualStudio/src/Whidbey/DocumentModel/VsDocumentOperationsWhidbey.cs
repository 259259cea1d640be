/*
 * Saves and synchronizes solution documents, choosing the save path by whether the document's
 * project file maps to a valid document cookie in the running document table. With a cookie, the
 * save is asked of the running document table through the synchronization component's
 * ExpectUnguardedCallback. Without one, SaveDocument uses SaveDocumentInternal.
 * SaveDocumentAfterModification saves only documents without a cookie, using the same lookup
 * through IsDocumentOpened. Contents synchronization is handed to the handler held by the
 * document.
 */
using System;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.Util;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  [SolutionComponent]
  public class VsDocumentOperationsWhidbey : VsDocumentOperationsCommon
  {
    private readonly MapVsCookieToProjectFile myMapVsCookieToProjectFile;

    private readonly VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable myRdt;

    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;

    public VsDocumentOperationsWhidbey(Lifetime lifetime, IShellLocks locks, ChangeManager changeManager, ISolution solution, ProjectModelSynchronizer projectModelSynchronizer, MapVsCookieToProjectFile mapVsCookieToProjectFile,
      DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage, VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable rdt, VsDocumentManagerSynchronization vsDocumentManagerSynchronization, VsIntegration.Interop.Events.VsRunningDocumentTableEvents vsRunningDocumentTableEvents)
      : base(lifetime, locks, changeManager, solution, projectModelSynchronizer, documentToProjectFileMappingStorage, vsRunningDocumentTableEvents, rdt, vsDocumentManagerSynchronization)
    {
      myMapVsCookieToProjectFile = mapVsCookieToProjectFile;
      myRdt = rdt;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
    }

    public override void SaveDocument(IDocument document)
    {
      DocumentOperationsImpl.AssertNoDocumentTransaction(document);

      // A document with no mapped project file is not saved; only a message is logged in the else
      // branch below.
      IProjectFile projectFile = myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);

      if (projectFile != null)
      {
        VSCOOKIE docCookie = myMapVsCookieToProjectFile.TryMapProjectFileToDocCookie(projectFile);

        if (docCookie != VSCOOKIE.Invalid) // File is already open in VS
        {
          VSRDTFLAGS rdtFlags;
          uint psdwReadLocks;
          uint psdwEditLocks;
          string ppszMkDocument;
          // hitem starts as null so that when GetDocumentInfo throws, and the exception is only
          // logged, hitem stays null and the save below is skipped.
          VsHierarchyItem hitem = null;
          object ppunkDocData;
          try
          {
            myRdt.GetDocumentInfo(docCookie, out rdtFlags, out psdwReadLocks, out psdwEditLocks, out ppszMkDocument,
                                  out hitem, out ppunkDocData);
          }
          catch (Exception e)
          {
            VsDocumentManagerWhidbey.LogExceptionLoudlyOrSilently(e);
          }

          // SaveIfDirty asks the running document table to write the document only if it has
          // unsaved changes, and the call is run through ExpectUnguardedCallback rather than
          // directly.
          if (hitem != null)
            myVsDocumentManagerSynchronization.UnguardedCallbacks.ExpectUnguardedCallback(
              delegate { myRdt.SaveDocuments(VSRDTSAVEOPTIONS.SaveIfDirty, hitem, docCookie); });
        }
        else
        {
          SaveDocumentInternal(document);
        }
      }
      else
        Logger.LogMessage(LoggingLevel.NORMAL, "Can't find project file");
    }


    public override void SynchronizeDocumentContentsWithFile(IDocument document)
    {
      // The cast throws InvalidCastException for any document that is not a VsDocumentWhidbey.
      IDocumentOperationsHandlerWhidbey documentOperationsHandler = ((VsDocumentWhidbey) document).DocumentOperationsHandler;

      documentOperationsHandler.SynchronizeDocument();
    }

    public override void SaveDocumentAfterModification(IDocument document)
    {
      DocumentOperationsImpl.AssertNoDocumentTransaction(document);
      // Documents that have a cookie are skipped entirely here, and only the others reach the base
      // save inside the log scope.
      if (!IsDocumentOpened(document))
      {
        IProjectFile projectFile = myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);
        Logger.LogMessage("Saving unopened document for the file {0}",
                          projectFile == null ? "<NULL>" : projectFile.GetPresentableProjectPath());
        using (new LogCookie("SaveDocumentAfterModiciation"))
        {
          base.SaveDocumentAfterModification(document);
        }
      }
    }

    /// <summary>
    /// Returns true when the project file maps to a valid cookie, and throws
    /// InvalidOperationException when the document has no project file, so
    /// SaveDocumentAfterModification passes that exception on.
    /// </summary>
    private bool IsDocumentOpened(IDocument document)
    {
      IProjectFile projectFile = myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);
      if (projectFile == null)
        throw new InvalidOperationException(string.Format("The document has no project file."));
      return myMapVsCookieToProjectFile.TryMapProjectFileToDocCookie(projectFile) != VSCOOKIE.Invalid;
    }
  }
}
