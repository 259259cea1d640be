/*
 * Keeps the solution's document model in step with Visual Studio's running document table (RDT)
 * and text manager by mapping each RDT doc cookie that backs a text buffer to a project file and
 * attaching that file's VsDocumentWhidbey to the buffer. The constructor registers every running
 * document it can read buffer data for, synchronizes modified buffers, sweeps stale cookies, and
 * only then subscribes to RDT and text manager events. Each event handler hands its work to
 * UnguardedCallbacks.ExecuteOrQueueOrMerge and then, under the shell read lock, calls
 * OnRegisterTextBuffer or OnUnregisterTextBuffer. Those two methods are the only places that write
 * the shared cookie map, always under a monitor on the map and inside the project file's sync
 * object. When the lifetime ends, every mapped cookie is unregistered and every stored document is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.Metadata.Reader.API;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Update;
using JetBrains.ProjectModel.impl.SpecialFiles;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;
using JetBrains.VsIntegration.Interop.Extension;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsRunningDocumentTable = JetBrains.VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
using IVsFindTarget = Microsoft.VisualStudio.TextManager.Interop.IVsFindTarget;
using IVsFileChangeEx = Microsoft.VisualStudio.Shell.Interop.IVsFileChangeEx;
using IVsProject = Microsoft.VisualStudio.Shell.Interop.IVsProject;
using VSITEMID = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSITEMID;
using VSRDTFLAGS = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSRDTFLAGS;
using VSRDTATTRIB = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSRDTATTRIB;
using VSFPROPID = JetBrains.VsIntegration.Interop.Declarations.VsShell.VSFPROPID;
using BUFFERSTATEFLAGS = JetBrains.VsIntegration.Interop.Declarations.TextManager.BUFFERSTATEFLAGS;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  /// <summary>
  /// Solution-level component built once per solution; all of its event subscriptions and queued
  /// work are bound to the lifetime passed to the constructor.
  /// </summary>
  [SolutionComponent]
  public class VsDocumentManagerWhidbey
  {
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    /// <summary>
    /// Shared cookie-to-project-file map; writes and snapshots of LeftKeys are done inside lock on
    /// this instance, while single lookups are made without it.
    /// </summary>
    private readonly MapVsCookieToProjectFile myMapVsCookieToProjectFile;
    private readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;
    private readonly DocumentOperationsOnProjectFilesSynchronization myDocumentOperationsOnProjectFilesSynchronization;
    private readonly DocumentsOnProjectFiles myDocumentsOnProjectFiles;
    /// <summary>
    /// Bounds every queued callback and is checked for termination before queuing delayed
    /// project-file checks.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myShellLocks;
    private readonly SpecialFilesManager mySpecialFilesManager;    
    /// <summary>
    /// Wrapped RDT that may be empty; callers test IsNull before querying it and then return 0,
    /// null or nothing.
    /// </summary>
    private readonly IVsRunningDocumentTable myRdt;
    private readonly ISolution mySolution;
    /// <summary>
    /// Passed to every GetOrCreateDocument call, and the results are cast to VsDocumentWhidbey, so
    /// it must produce that type or the casts throw.
    /// </summary>
    private readonly IDocumentOverProjectFileFactory myDocumentOverProjectFileFactory;
    private readonly IVsFileChangeEx myVsFileChangeEx;
    private readonly VsCommandProcessor myVsCommandProcessor;
    private readonly IFileSystemTracker myFileSystemTracker;

    public VsDocumentManagerWhidbey(Lifetime lifetime,
                            IShellLocks locks,
                            ProjectModelSynchronizer projectModelSynchronizer,
                            IVsTextManager vsTextManager,
                            SpecialFilesManager specialFilesManager,
                            DocumentManager documentManager, // we add DocumentManager to this namespace only because it's needed
                                                             // for correct component initialization. Do not use it, use documentsOnProjectManager instead
                            VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
                            MapVsCookieToProjectFile mapVsCookieToProjectFile,
                            ISolution solution,
                            DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage,
                            DocumentOperationsOnProjectFilesSynchronization documentOperationsOnProjectFilesSynchronization,
                            VsRunningDocumentTableEvents vsRunningDocumentTableEvents,
                            VsTextManagerEvents vsTextManagerEvents,
                            DocumentsOnProjectFiles documentsOnProjectFiles,
                            IVsRunningDocumentTable rdt,
                            IDocumentOverProjectFileFactory documentOverProjectFileFactory,
                            IVsFileChangeEx vsFileChangeEx,
                            VsCommandProcessor vsCommandProcessor,
                            IFileSystemTracker fileSystemTracker)
    {
      myLifetime = lifetime;
      myShellLocks = locks;
      myProjectModelSynchronizer = projectModelSynchronizer;
      mySpecialFilesManager = specialFilesManager;      
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myMapVsCookieToProjectFile = mapVsCookieToProjectFile;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
      myDocumentOperationsOnProjectFilesSynchronization = documentOperationsOnProjectFilesSynchronization;
      myDocumentsOnProjectFiles = documentsOnProjectFiles;
      myRdt = rdt;
      myDocumentOverProjectFileFactory = documentOverProjectFileFactory;
      myVsFileChangeEx = vsFileChangeEx;
      mySolution = solution;
      myVsCommandProcessor = vsCommandProcessor;
      myFileSystemTracker = fileSystemTracker;

      // Snapshot of the RDT taken before any subscription, so documents already open when the
      // solution loads are attached too.
      List<VsTextBufferData> textBufferDatas = GetAllTextBufferDatas();
      foreach (VsTextBufferData textBufferData in textBufferDatas)
      {
        // Registration must come first: SynchronizeBufferIfDirty finds the document through the
        // cookie mapping that OnRegisterTextBuffer creates, and does nothing for an unmapped
        // cookie.
        OnRegisterTextBuffer(textBufferData);
        SynchronizeBufferIfDirty(textBufferData);
      }
      SynchronizeDocumentTable(); // prevent rare cases when RDT events are fired *while* we subscribe to them

      // Cleanup hooks are registered before the event subscriptions, so document disposal is
      // attached to the lifetime even if a subscription fails.
      Init_DisposeOfDocumentOnRemove(lifetime, documentToProjectFileMappingStorage);
      Init_RdtEvents(lifetime, vsRunningDocumentTableEvents);
      Init_TextManagerEvents(lifetime, vsTextManagerEvents);
    }

    /// <summary>
    /// Ties document disposal to two triggers: an explicit removal from the mapping storage, and
    /// the end of the lifetime.
    /// </summary>
    void Init_DisposeOfDocumentOnRemove(Lifetime lifetime, DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage)
    {
      // Only VsDocumentWhidbey instances are disposed; for any other document type the "as" cast
      // yields null and WithNotNull skips the call.
      var FDisposeDocOnRemove = new Action<IDocument>(doc => (doc as VsDocumentWhidbey).WithNotNull(d => d.Dispose()));
      // Dispose and remove document on disposing project file
      lifetime.AddAction(() =>
                          {
                            // Copies the cookies under the map's lock, because
                            // OnUnregisterTextBuffer removes mappings and would otherwise change
                            // the collection while it is enumerated.
                            VSCOOKIE[] vscookies;
                            lock (myMapVsCookieToProjectFile)
                              vscookies = myMapVsCookieToProjectFile.LeftKeys.ToArray();

                            // With no cookies left, the read lock is not taken at all.
                            if (vscookies.Any())
                              myShellLocks.ExecuteWithReadLock(() => vscookies.ForEach(doccookie => OnUnregisterTextBuffer(doccookie, SpecialFileOperation.ImmediatelyRelease)));
                          });

      // Fires only for removals the storage reports as explicit; the removed pair's Second is the
      // document.
      documentToProjectFileMappingStorage.RemovedExplicitly.Advise(lifetime, pair => FDisposeDocOnRemove(pair.Second));
      // At lifetime end, ToList copies the storage first, so disposing a document cannot disturb
      // the enumeration.
      lifetime.AddAction(() => documentToProjectFileMappingStorage.ToList().Select(pair => pair.Value).ForEach(FDisposeDocOnRemove) );
    }

    /// <summary>
    /// Resolves a VS text buffer to its document in three steps: buffer to cookie, cookie to
    /// project file, then project file to document. Returns null when the buffer has no known
    /// cookie or the mapped file is missing or invalid.
    /// </summary>
    [CanBeNull]
    public VsDocumentWhidbey TryGetVsDocumentByVsTextBuffer([NotNull] IVsTextBuffer textBuffer)
    {
      textBuffer.AssertNotNull();

      VSCOOKIE docCookie = myMapVsCookieToProjectFile.TryGetDocCookieByTextBuffer(textBuffer);
      if (docCookie == VSCOOKIE.Invalid)
        return null;

      IProjectFile projectFile = myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(docCookie);
      if (projectFile == null || !projectFile.IsValid())
        return null;

      // The document is created on demand here if none exists yet for the file.
      return (VsDocumentWhidbey) myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile, myDocumentOverProjectFileFactory);
    }

    /// <summary>
    /// Despite the name, every exception is logged silently; callers use it to keep failing RDT
    /// queries from propagating.
    /// </summary>
    internal static void LogExceptionLoudlyOrSilently(Exception ex)
    {
      Logger.LogExceptionSilently(ex);
    }

    /// <summary>
    /// Returns an empty string, never null, when the hierarchy item has no file system path, so
    /// callers can use IsEmpty checks.
    /// </summary>
    private static string GetFileNameFromTextBufferData(VsTextBufferData textBufferData)
    {
      var fileSystemPath = VsHierarchyEx.TryGetFileSystemPath(textBufferData.VsHierarchyItem);
      return fileSystemPath == null ? string.Empty : fileSystemPath.FullPath;
    }

    /// <summary>
    /// SelectNotNull drops RDT entries for which no text buffer data can be obtained, such as
    /// documents without a text buffer.
    /// </summary>
    private List<VsTextBufferData> GetAllTextBufferDatas()
    {
      return myRdt.GetRunningDocumentsEnum().SelectNotNull(myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie).ToList();
    }

    /// <summary>
    /// Total of RDT (read) locks and edit locks for the cookie. For example, 1 read lock plus 0
    /// edit locks gives 1, which keeps the mapping alive in OnRdtBeforeLastDocumentUnlock. Returns
    /// 0 when there is no RDT. Unlike GetEditLockCount, exceptions from GetDocumentInfo are not
    /// caught.
    /// </summary>
    private uint GetDocRWLockCount(VSCOOKIE docCookie)
    {
      if (myRdt.IsNull)
        return 0;

      VSRDTFLAGS grfRDTFlags;
      uint dwRDTLockCount;
      uint dwEditLocks;
      string bstrMkDocument;
      object punkDocData;
      VsHierarchyItem pHier;
      myRdt.GetDocumentInfo(docCookie, out grfRDTFlags, out dwRDTLockCount, out dwEditLocks, out bstrMkDocument, out pHier,
                            out punkDocData);
      return ((uint)dwRDTLockCount + (uint)dwEditLocks);
    }

    /// <summary>
    /// Builds a trace label for LogCookie and log messages. It is empty unless document tracing is
    /// enabled, which keeps the lookups out of the normal path. The cookie is shown through its
    /// hash code.
    /// </summary>
    private string GetDocumentEvent(string eventName, VSCOOKIE docCookie)
    {
      if (!DocumentManager.OptionTrace) return "";
      VsTextBufferData textBufferData = myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie(docCookie);
      string fileName = string.Empty;
      if (textBufferData != null)
        fileName = GetFileNameFromTextBufferData(textBufferData);

      return String.Format("{0}, docCookie:{1}, fileName:{2}, bufferdata:{3}",
                           eventName, docCookie.GetHashCode(), fileName, textBufferData == null ? "<NULL>" : textBufferData.ToString());
    }

    /// <summary>
    /// Edit lock count only, used for diagnostic log lines. If GetDocumentInfo throws, the failure
    /// is logged and the count left in the local, initially 0, is returned.
    /// </summary>
    private int GetEditLockCount(VSCOOKIE docCookie)
    {
      if (myRdt.IsNull)
        return 0;

      uint count = 0;
      try
      {
        VSRDTFLAGS grfRDTFlags;
        string bstrMkDocument;
        uint dwRDTLockCount;
        object punkDocData;
        VsHierarchyItem pHier;
        myRdt.GetDocumentInfo(docCookie, out grfRDTFlags, out dwRDTLockCount, out count,
                              out bstrMkDocument, out pHier, out punkDocData);
      }
      catch (Exception ex)
      {
        LogExceptionLoudlyOrSilently(ex);
      }
      return (int) count;
    }

    /// <summary>
    /// Each handler is detached when the lifetime terminates.
    /// </summary>
    private void Init_RdtEvents(Lifetime lifetime, VsRunningDocumentTableEvents rdtevt)
    {
      rdtevt.AfterAttributeChangeEx.Advise(lifetime, OnRdtAfterAttributeChangeEx);
      rdtevt.AfterDocumentWindowHide.Advise(lifetime, OnRdtAfterDocumentWindowHide);
      rdtevt.AfterFirstDocumentLock.Advise(lifetime, OnRdtAfterFirstDocumentLock);
      rdtevt.BeforeDocumentWindowShow.Advise(lifetime, OnRdtBeforeDocumentWindowShow);
      rdtevt.BeforeLastDocumentUnlock.Advise(lifetime, OnRdtBeforeLastDocumentUnlock);

      // We don't need BeforeSave/AfterSave events, as the documents are saved via VsDocumentOperationsHandler anyway
    }

    private void Init_TextManagerEvents(Lifetime lifetime, VsTextManagerEvents vsTextManagerEvents)
    {
      // A view registration can come without a prior RDT event, for example for views whose buffer
      // has no file name yet, so views are handled separately.
      vsTextManagerEvents.RegisterView.Advise(lifetime, OnTextManagerRegisterView);
    }

    /// <summary>
    /// Handles two independent cases in one queued callback: a rename, and a change of the dirty
    /// flag. Both can apply to the same event.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnRdtAfterAttributeChangeEx(VsRunningDocumentTableEvents.AfterAttributeExChangeEventArgs args)
    {
      myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime,
                                                                                  "OnRdtAfterAttributeChangeEx", () =>
                                                                                                                   LogCookie.Execute(GetDocumentEvent("OnRdtAfterAttributeChangeEx", args.DocCookie), () =>
                                                                                                                                                                                                     myShellLocks.ExecuteWithReadLock(() =>
                                                                                                                                                                                                                                      {
                                                                                                                                                                                                                                        // renaming
                                                                                                                                                                                                                                        if (args.MonikerDocNew != args.MonikerDocOld && args.MonikerDocNew != null &&
                                                                                                                                                                                                                                            args.MonikerDocOld != null
                                                                                                                                                                                                                                            && args.HierNew != null && args.HierOld != null)
                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                          // The rename reaches the project model only when the
                                                                                                                                                                                                                                          // old hierarchy is a project, passed as a
                                                                                                                                                                                                                                          // single-item batch with index 0 and the old and new
                                                                                                                                                                                                                                          // monikers.
                                                                                                                                                                                                                                          if (args.HierOld.Hierarchy is IVsProject)
                                                                                                                                                                                                                                          {
                                                                                                                                                                                                                                            myProjectModelSynchronizer.HandleRename(1, new[] {(IVsProject)args.HierOld.Hierarchy},
                                                                                                                                                                                                                                                                                    new[] {0}, new[] { args.MonikerDocOld },
                                                                                                                                                                                                                                                                                    new[] { args.MonikerDocNew },
                                                                                                                                                                                                                                                                                    new[] {false});
                                                                                                                                                                                                                                          }

                                                                                                                                                                                                                                          // Re-registering after the rename lets
                                                                                                                                                                                                                                          // OnRegisterTextBuffer find the project file under
                                                                                                                                                                                                                                          // its new hierarchy item and move the mapping to it.
                                                                                                                                                                                                                                          VsTextBufferData textBufferData =
                                                                                                                                                                                                                                            myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie(args.DocCookie);
                                                                                                                                                                                                                                          if (textBufferData != null)
                                                                                                                                                                                                                                            OnRegisterTextBuffer(textBufferData);
                                                                                                                                                                                                                                        }
                                                                                                                                                                                                                                        // Runs when either dirty bit appears in the changed
                                                                                                                                                                                                                                        // attributes. For example, Attribs holding only
                                                                                                                                                                                                                                        // RDTA_DocDataIsDirty enters this block, and so does
                                                                                                                                                                                                                                        // a save that reports RDTA_DocDataIsNotDirty.
                                                                                                                                                                                                                                        if ((args.Attribs & VSRDTATTRIB.RDTA_DocDataIsDirty) != 0 || (args.Attribs & VSRDTATTRIB.RDTA_DocDataIsNotDirty) != 0)
                                                                                                                                                                                                                                        {
                                                                                                                                                                                                                                          IProjectFile projectFile = myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(args.DocCookie);
                                                                                                                                                                                                                                          if (projectFile != null && projectFile.IsValid())
                                                                                                                                                                                                                                          {
                                                                                                                                                                                                                                            // Only the valid dependent files are resynchronized,
                                                                                                                                                                                                                                            // not the file itself. Each one takes its own write
                                                                                                                                                                                                                                            // lock and its document is created if needed.
                                                                                                                                                                                                                                            IEnumerable<IProjectFile> dependentFiles = projectFile.GetDependentFiles().Where(dfile => dfile.IsValid());
                                                                                                                                                                                                                                            CollectionUtil.ForEach(dependentFiles, dfile => myShellLocks.ExecuteWithWriteLock(() =>
                                                                                                                                                                                                                                                                                                                                              ((VsDocumentWhidbey)myDocumentsOnProjectFiles.GetOrCreateDocument(
                                                                                                                                                                                                                                                                                                                                              dfile, myDocumentOverProjectFileFactory)).DocumentOperationsHandler.SynchronizeDocument()));
                                                                                                                                                                                                                                          }
                                                                                                                                                                                                                                        }
                                                                                                                                                                                                                                      })));
    }

    /// <summary>
    /// Hiding a window carries no cookie, so the whole table is swept for stale cookies, and
    /// VSCOOKIE.Invalid is used only for the trace label.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnRdtAfterDocumentWindowHide() {
         myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime, "OnRdtAfterDocumentWindowHide",
                                                                                     () => LogCookie.Execute(GetDocumentEvent("OnRdtAfterDocumentWindowHide", VSCOOKIE.Invalid),
                                                                                       () => myShellLocks.ExecuteWithReadLock(SynchronizeDocumentTable))); }

    /// <summary>
    /// The first lock on a document is where most buffers get attached. Cookies without readable
    /// buffer data are ignored here.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnRdtAfterFirstDocumentLock(EventArgs<VSCOOKIE> args)
    {
      myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime,
                                                                                  "OnRdtAfterFirstDocumentLock",
                                                                                  () => LogCookie.Execute(GetDocumentEvent("OnRdtAfterFirstDocumentLock", args.Value), () => myShellLocks.
                                                                                  ExecuteWithReadLock(()=>
                                                                                    {
                                                                                      VsTextBufferData textBufferData = myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie(args.Value);
                                                                                      if (textBufferData != null)
                                                                                        OnRegisterTextBuffer(textBufferData);
                                                                                    })));
    }

    /// <summary>
    /// Acts only on the first show of a window. It attaches the buffer and, once the cookie maps to
    /// a project file and the frame yields a text view, fires OnNewTextViewCreateTextControl with
    /// that frame. The read lock is taken outside the LogCookie here, unlike in the other handlers.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnRdtBeforeDocumentWindowShow(VsRunningDocumentTableEvents.BeforeDocumentWindowShowArgs args)
    {
      myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime,
                                                                                  "OnRdtBeforeDocumentWindowShow",
                                                                                  () => myShellLocks.ExecuteWithReadLock(() => LogCookie.Execute(GetDocumentEvent("OnRdtBeforeDocumentWindowShow", args.DocCookie), () =>
                                                                                    {
                                                                                      // Later shows of the same frame reuse what the first
                                                                                      // show set up.
                                                                                      if (!args.IsFirstShow)
                                                                                        return;
                                                                                      VsTextBufferData textBufferData = myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie(args.DocCookie);
                                                                                      if (textBufferData == null)
                                                                                      {
                                                                                        Logger.LogMessage(LoggingLevel.MESSAGE, "Couldn't retrieve text buffer data");
                                                                                        return;
                                                                                      }

                                                                                      OnRegisterTextBuffer(textBufferData);
                                                                                      // Checks the mapping again because
                                                                                      // OnRegisterTextBuffer can return without mapping,
                                                                                      // for example for ignored buffers or invalid project
                                                                                      // files.
                                                                                      if (myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(textBufferData.DocCookie) != null)
                                                                                      {
                                                                                        IVsTextView textView = args.Frame.TryGetTextViewFromWindowFrame();
                                                                                        if (textView.IsNotNull)
                                                                                        {
                                                                                          OnNewTextViewCreateTextControl.FireInOut(JetTuple.Of(textView, textBufferData, args.Frame));
                                                                                        }
                                                                                      }
                                                                                    })));
    }

    /// <summary>
    /// Decides whether the last unlock really ends the document. Cookies whose buffer data is gone
    /// are always unregistered. Others are unregistered only when read locks plus edit locks are 0;
    /// a cookie that still holds, say, 1 edit lock keeps its mapping.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnRdtBeforeLastDocumentUnlock(EventArgs<VSCOOKIE> args)
    {
      myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime,
                                                                                  "OnRdtBeforeLastDocumentUnlock",
                                                                                  () => LogCookie.Execute(GetDocumentEvent("OnRdtBeforeLastDocumentUnlock", args.Value),
                                                                                                          () => myShellLocks.ExecuteWithReadLock(() =>
                                                                                                                   {
                                                                                                                     VsTextBufferData textBufferData = myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie(args.Value);

                                                                                                                     if (textBufferData == null)
                                                                                                                     {
                                                                                                                       Logger.LogMessage("Removing obsolete document, cookie: {0}, data: {1}, buffer: {2}, locks:{3}",
                                                                                                                                         args.Value, textBufferData, null, GetEditLockCount(args.Value));
                                                                                                                       OnUnregisterTextBuffer(args.Value, SpecialFileOperation.ImmediatelyRelease);
                                                                                                                     }
                                                                                                                     else
                                                                                                                     if (GetDocRWLockCount(args.Value) == 0)
                                                                                                                     {
                                                                                                                       OnUnregisterTextBuffer(args.Value, SpecialFileOperation.ImmediatelyRelease);
                                                                                                                     }
                                                                                                                   })));
    }

    /// <summary>
    /// Attaches a buffer's document to the project file found from its hierarchy item, replacing
    /// any earlier mapping for the same cookie. The work is done under the read lock and logged
    /// under the cookie's trace label.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnRegisterTextBuffer(VsTextBufferData textBufferData)
    {
      // Buffers flagged as ignored never get a mapping, so later lookups for their cookies return
      // null.
      if (textBufferData.TextBuffer.IsIgnoreBuffer())
      {
        Logger.LogMessage("Ignoring text buffer in VsDocumentManager");
        return;
      }
      using (new LogCookie(GetDocumentEvent("OnRegisterTextBuffer", textBufferData.DocCookie)))
      using (myShellLocks.UsingReadLock())
      {
        // May create the project item for the hierarchy item, not only look it up.
        IProjectFile projectFile = myProjectModelSynchronizer.TryGetOrCreateProjectItemByHierarchyItem(textBufferData.VsHierarchyItem);
        // The old mapping is read before the validity check so it can be compared with the new
        // file below.
        IProjectFile projectFileOld = myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(textBufferData.DocCookie);
        if (projectFile == null || !projectFile.IsValid())
        {
          return; // projectFile was released just a moment ago.
        }

        // If projectFileOld != null, we're attaching to a different file than we've attached before.

        if (projectFileOld != null)
        {
          if (projectFileOld == projectFile) // moreover, the old file has the same cookie
          {
            VsDocumentWhidbey doc = (VsDocumentWhidbey) myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile,
                                                                                                      myDocumentOverProjectFileFactory);
            // The active handler is used when it is the Whidbey type; otherwise the pending
            // handler is checked, so a document still waiting to attach also counts as attached.
            VsDocumentOperationsHandlerWhidbey operationsHandler = (doc.DocumentOperationsHandler as VsDocumentOperationsHandlerWhidbey) ?? doc.PendingVsDocumentOperationsHandler;
            // Same file and same buffer means nothing changed, which makes repeated events for one
            // document cheap no-ops.
            if (operationsHandler != null && operationsHandler.VsTextStream == textBufferData.TextBuffer)
            {
              return; // yes, we've already attached this file to this cookie.
              // why do we attach again?
              // scenario: C# code file. User types slash ctrl-k, ctrl-c. VS fires OnRdtAfterFirstDocumentLock,
              // OnRdtAfterAttributeChangeEx, and OnRdtAfterSave. Second of these events commits code bubble to disk.
              // Since we detach from text view while committing, OnRegisterTextBuffer is not called from CFIFUB, and we have to attach again.
              // Except more deeper subtlety: VSHPROPID_FirstChild may not be set to IVsTextBuffer immediately after commit, so we'll attach to
              // IProjectFile object instead of ICodebehindFile. 
            }
          }

          Logger.LogMessage("OnRegisterTextBuffer, new file for doc cookie, cookie:{0}, old file:{1}, new file:{2}",
                            textBufferData.DocCookie, projectFileOld.Name, projectFile.Location);

          // If we have old file in the mapping, that means for one doc cookie value, several files were registered.
          // This can happen only when several files use one text buffer (e.g. code bubbles when committing).
          // We just dispose old document, document will be recreated for a new file.
          OnUnregisterTextBuffer(textBufferData.DocCookie,
                                 projectFileOld == projectFile
                                   ? SpecialFileOperation.None // commit: close doc, because we'll attach different doc-behind
                                   : SpecialFileOperation.QueueRelease // switch: release old special file corresponding to old file
          );
        }

        Logger.LogMessage(LoggingLevel.MESSAGE, "OnRegisterTextBuffer:adding mapping, doc info:{0}, projectFile:{1}",
                          GetDocumentEvent(string.Empty, textBufferData.DocCookie), projectFile.GetPresentableProjectPath());

        // The project file's sync object is held across both the map update and the attach, so
        // other operations on this file see either neither step or both.
        using (myDocumentOperationsOnProjectFilesSynchronization.GetProjectFileSyncObject(projectFile).Push())
        {
          // Written under the map's monitor, matching the snapshot readers in
          // SynchronizeDocumentTable and the lifetime cleanup.
          lock (myMapVsCookieToProjectFile)
            myMapVsCookieToProjectFile.SetMapping(textBufferData.DocCookie, projectFile, true);
          var document = (VsDocumentWhidbey)myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile, myDocumentOverProjectFileFactory);
          // Attach works only with docs for the first projectFile that docCookie was attached to.
          document.AttachToVsTextBuffer(textBufferData.TextBuffer, false,
                                        myVsFileChangeEx,
                                        myVsDocumentManagerSynchronization,
                                        myDocumentToProjectFileMappingStorage,
                                        myVsCommandProcessor, myFileSystemTracker
                                        );
        }
      }
    }

    /// <summary>
    /// Attaches documents for views that appear through the text manager. It works out a file name,
    /// looks the cookie up in the RDT without locking it, registers the buffer, and lets
    /// subscribers create a text control. When the name had to come from the window frame and no
    /// control was created, it waits for the buffer to load and runs again for the same view.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnTextManagerRegisterView(IVsTextView view)
    {
      myVsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(myLifetime,
                                                                     "OnTextManagerRegisterView", () => myShellLocks.ExecuteWithReadLock(() =>
      {
        if (myRdt.IsNull)
          return;

        // A view detached from its buffer has nothing to attach.
        if (view.IsDetachedFromBuffer())
          return;

        IVsTextBuffer vsTextBuffer = view.GetBuffer();

        // The buffer itself is asked for its file name first; the window frame is used only when
        // that yields nothing.
        string fileName = MapVsCookieToProjectFile.TryGetFileNameFromTextBuffer(vsTextBuffer);
        bool isShowWindow = false;
        if (fileName.IsEmpty()) {
          // Marks that the name came from the frame, which permits the retry at the end of the
          // method.
          isShowWindow = true;
          object pWindFrame = null;
          // Both frame lookups are wrapped in CatchSilent, so a view without a find target or
          // frame just leaves the name empty.
          Logger.CatchSilent(() => (view.RawNotNull as IVsFindTarget).WithNotNull(fintar => fintar.GetProperty(5u, out pWindFrame)));
          Logger.CatchSilent(() =>
          {
            var vsWindowFrame = new IVsWindowFrame { Raw = (pWindFrame as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame) };
            if (vsWindowFrame.IsNotNull)
            {
              fileName = vsWindowFrame.GetProperty<string>(VSFPROPID.VSFPROPID_pszMkDocument);
            }
          });
        }

        if (fileName.IsEmpty())
          return;

        JetTuple<VsHierarchyItem, VSCOOKIE> docInfo = null;
        try
        {
          // RDT_NoLock finds the document without adding an RDT lock, so this lookup does not
          // change lock counts. A failure is logged and treated as "not found".
          docInfo = myRdt.FindAndLockDocument(VSRDTFLAGS.RDT_NoLock, fileName);
        }
        catch(Exception ex)
        {
          LogExceptionLoudlyOrSilently(ex);
        }

        if (docInfo == null)
          return;

        // Buffer data is built from the view's own buffer plus the hierarchy item (A) and cookie
        // (B) found in the RDT.
        var textBufferData = new VsTextBufferData(vsTextBuffer, docInfo.A, docInfo.B);
        OnRegisterTextBuffer(textBufferData);

        // The && binds tighter than ||. The method returns when the cookie is mapped and a
        // subscriber reports true through FireInOut, or in any case when the name came from the
        // buffer. Only a frame-derived name without a created control falls through to the retry.
        if (myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(docInfo.B) != null &&
            OnNewTextViewCreateTextControl.FireInOut(JetTuple.Of(view, textBufferData, default(IVsWindowFrame)), true) || !isShowWindow)
          return;

        // The sink calls this method again for the same view once the buffer reports it has
        // loaded, under the shell locks.
        VsTextBufferLoadedEventSink.Advise(vsTextBuffer,
                                           () => OnTextManagerRegisterView(view),
                                           myShellLocks);
        }));
    }

    /// <summary>
    /// In/out signal carrying the view, the buffer data and the frame; the frame is the default
    /// value when fired from the text manager path. The Boolean result is read only by
    /// OnTextManagerRegisterView, while the window-show path ignores it.
    /// </summary>
    public readonly ISignal<InOutEventArgs<JetTuple<IVsTextView, VsTextBufferData, IVsWindowFrame>, Boolean>> OnNewTextViewCreateTextControl =
      new Signal<InOutEventArgs<JetTuple<IVsTextView, VsTextBufferData, IVsWindowFrame>, Boolean>>("OnNewTextViewCreateTextControl");

    /// <summary>
    /// Removes a cookie's mapping, closes the document in the editor, and then optionally releases
    /// the related special file. It does nothing when the cookie is not mapped, which makes
    /// repeated calls for the same cookie harmless.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void OnUnregisterTextBuffer(VSCOOKIE docCookie, SpecialFileOperation specialFileOperation )
    {
      using(new LogCookie(GetDocumentEvent("OnUnregisterTextBuffer", docCookie)))
      {
        IProjectFile projectFile = myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(docCookie);
        if (projectFile != null)
        {
          Logger.LogMessage(LoggingLevel.MESSAGE,
                            "OnUnregisterTextBuffer: removing mapping: doc info:{0}, project file:{1}",
                            GetDocumentEvent(String.Empty, docCookie), projectFile.GetPresentableProjectPath());

          using (myDocumentOperationsOnProjectFilesSynchronization.GetProjectFileSyncObject(projectFile).Push())
          {
            // The mapping is removed even when the project file has already become invalid, so
            // stale cookies cannot linger.
            lock (myMapVsCookieToProjectFile)
              myMapVsCookieToProjectFile.RemoveMapping(docCookie, projectFile);
            if (projectFile.IsValid())
            {
              // Closing needs a valid file; the document is looked up or created and then told it
              // is no longer open in the editor.
              var document = myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile, myDocumentOverProjectFileFactory) as VsDocumentWhidbey;
              if (document != null)
              {
                document.OnCloseInEditor(projectFile);
                // Disposes any handler that was waiting to attach, so a later OnRegisterTextBuffer
                // starts from a clean state.
                document.DisposePendingVsDocumentOperationsHandler();
              }
            }
          }

          // None is used when the same file is about to be re-attached, so its special file must
          // stay alive.
          if (specialFileOperation == SpecialFileOperation.None)
            return;

          // The special-file step runs under its own read lock and checks validity again, because
          // with QueueRelease it may run well after this method returns.
          Action action = () =>
          {
            using (myShellLocks.UsingReadLock())
            {
              if (!projectFile.IsValid())
                return;
              if (mySpecialFilesManager.IsSpecialFile(projectFile))
                mySpecialFilesManager.ReleaseSpecialFile(projectFile);
              else
              {
                IProject project = projectFile.GetProject();
                // Misc-files items are checked after a 20 ms delay and are removed from the
                // project model when VS no longer has a hierarchy item for them (null or
                // VSITEMID_NIL). The check is skipped once the lifetime has ended.
                if (project != null && project.ProjectKind == ProjectKind.MISC_FILES_PROJECT && !myLifetime.IsTerminated)
                {
                  myShellLocks.QueueAt(myLifetime, "Check project file", TimeSpan.FromMilliseconds(20),
                                       () => myShellLocks.ExecuteWithReadLock(() =>
                                                                                {
                                                                                  if (!projectFile.IsValid())
                                                                                    return;
                                                                                  VsHierarchyItem hierarchyItem = myProjectModelSynchronizer.TryGetHierarchyItemByProjectItem(projectFile, true);
                                                                                  if (hierarchyItem == null || hierarchyItem.ItemId == VSITEMID.VSITEMID_NIL)
                                                                                    ((ProjectItemBase)projectFile).DoRemove();
                                                                                }));
                }
                else
                {
                  // Reads the cookie's mapping as it stands when the action runs. Only a special
                  // file at the same location as the released file is released, and the first-lock
                  // handler is then re-run so the cookie gets registered again.
                  IProjectFile mappedProjectFile = myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(docCookie);
                  if (mappedProjectFile != null && mySpecialFilesManager.IsSpecialFile(mappedProjectFile))
                  {
                    if (projectFile.Location == mappedProjectFile.Location)
                    {
                      mySpecialFilesManager.ReleaseSpecialFile(mappedProjectFile);
                      OnRdtAfterFirstDocumentLock(new EventArgs<VSCOOKIE>(docCookie));
                    }
                  }
                }
              }
            }
          };

          // ImmediatelyRelease runs the step inline, inside the caller's locks. QueueRelease
          // defers it to the shell queue, outside the current read lock.
          if (specialFileOperation == SpecialFileOperation.ImmediatelyRelease)
            action();
          else
            myShellLocks.Queue("Release special file", action);
        }
      }
    }

    /// <summary>
    /// Called at startup for buffers that were already modified before this component existed. It
    /// does nothing unless BSF_MODIFIED is set and the cookie is mapped.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void SynchronizeBufferIfDirty(VsTextBufferData textBufferData)
    {
      if ((textBufferData.TextBuffer.GetStateFlags() & BUFFERSTATEFLAGS.BSF_MODIFIED) == BUFFERSTATEFLAGS.BSF_MODIFIED)
      {
        IProjectFile projectFile = myMapVsCookieToProjectFile.TryMapDocCookieToProjectFile(textBufferData.DocCookie);
        if (projectFile != null)
        {
          var document = myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile, myDocumentOverProjectFileFactory) as VsDocumentWhidbey;
          // The document's operations handler is used directly here and is assumed to be non-null.
          if (document != null)
            document.DocumentOperationsHandler.SynchronizeDocument();
        }
      }
    }

    /// <summary>
    /// Sweeps one way only, from the table to the files. Every mapped cookie whose buffer data can
    /// no longer be read is unregistered with an immediate special-file release. Cookies that are
    /// still readable are left untouched, and running documents that are not yet mapped are not
    /// added.
    /// </summary>
    [Guard(Rgc.Invalid)]
    private void SynchronizeDocumentTable()
    {
      if (myRdt.IsNull)
        return;

      using (new LogCookie("SynchronizeDocumentTable"))
      {
        VSCOOKIE[] vscookies;
        // Sync Table -> Files
        lock (myMapVsCookieToProjectFile)
          vscookies = myMapVsCookieToProjectFile.LeftKeys.ToArray();

        foreach (VSCOOKIE doccookie in vscookies)
        {
          VsTextBufferData bufferData = myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie(doccookie);
          if (bufferData == null)
          {
            Logger.LogMessage("Removing obsolete document, cookie: {0}, data: {1}, buffer: {2}, locks:{3}",
                              doccookie, bufferData, null, GetEditLockCount(doccookie));
            OnUnregisterTextBuffer(doccookie, SpecialFileOperation.ImmediatelyRelease);
            continue;
          }
        }
      }
    }

    /// <summary>
    /// Selects what OnUnregisterTextBuffer does after dropping a mapping.
    /// </summary>
    private enum SpecialFileOperation
    {
      /// <summary>
      /// Only drop the mapping and close the document, with no special-file handling.
      /// </summary>
      None,
      /// <summary>
      /// Run the special-file step inline.
      /// </summary>
      ImmediatelyRelease,
      /// <summary>
      /// Run the special-file step later on the shell queue.
      /// </summary>
      QueueRelease
    }
  }
}
