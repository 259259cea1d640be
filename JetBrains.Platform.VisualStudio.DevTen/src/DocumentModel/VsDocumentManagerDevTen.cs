/*
 * Keeps a live set of running-document-table cookies for locked documents and starts buffer
 * tracking for each. The set is seeded from the table's current enumeration, then kept up to date
 * from first-lock and last-unlock events. It flows into a guarded copy, and for each cookie there
 * the matching project file's document is found or created and asked to track its buffer. The
 * handle it returns is passed back to PushForEachItem. The class also holds a raw IUnknown pointer
 * to the table for its lifetime and maps documents back to file paths.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.Editor;
using JetBrains.Application;

namespace JetBrains.VsIntegration.DevTen.DocumentModel {
  public class VsDocumentManagerDevTen {
    /// <summary>
    /// Receives the same cookies as the unguarded set, replayed under the shell's reentrancy guard;
    /// buffer tracking is driven from this set.
    /// </summary>
    [NotNull] private readonly CollectionEvents<VSCOOKIE> myLockedDocumentsGuarded;
    /// <summary>
    /// Updated directly from the table's enumeration and lock events as they arrive.
    /// </summary>
    [NotNull] private readonly CollectionEvents<VSCOOKIE> myLockedDocumentsUnguarded;
    /// <summary>
    /// Raw COM pointer to the table, taken when the lifetime starts and released and set to
    /// IntPtr.Zero when it ends.
    /// </summary>
    internal IntPtr RdtPunk;
    [NotNull] private readonly IVsEditorAdaptersFactoryService myVsEditorAdaptersFactoryService;
    [NotNull] private readonly DocumentsOnProjectFiles myDocumentsOnProjectFiles;
    [NotNull] private readonly IVsRunningDocumentTable myRdt;
    [NotNull] private readonly DocumentToProjectFileMappingStorage myDocumentToProjectFileMappingStorage;
    [NotNull] private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    [NotNull] private readonly IShellLocks myLocks;
    [NotNull] private readonly DocumentChangeManager myDocumentChangeManager;

    public VsDocumentManagerDevTen(Lifetime lifetime, ISolution solution, DocumentChangeManager documentChangeManager,
      ShellLocks locks,
                                   ProjectModelSynchronizer projectModelSynchronizer,
                                   IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService,
                                   DocumentManager documentManager,
                                   DocumentsOnProjectFiles documentsOnProjectFiles,
                                   IVsRunningDocumentTable rdt,
                                   DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage,
                                   IDocumentOverProjectFileFactory factory,
                                   VsRunningDocumentTableEvents vsRunningDocumentTableEvents,
                                   VsDocumentManagerSynchronization vsDocumentManagerSynchronization) {
      myLockedDocumentsUnguarded =
        new CollectionEvents<VSCOOKIE>(lifetime, "LockedDocumentsUnguarded");
      myLockedDocumentsGuarded =
        new CollectionEvents<VSCOOKIE>(lifetime, "LockedDocumentsGuarded").EnsureGuarded(locks.ReentrancyGuard);

      myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;
      myDocumentsOnProjectFiles = documentsOnProjectFiles;
      myRdt = rdt;
      myDocumentToProjectFileMappingStorage = documentToProjectFileMappingStorage;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myLocks = locks;
      myDocumentChangeManager = documentChangeManager;

      Init_LockedDocuments(lifetime, factory, vsRunningDocumentTableEvents, vsDocumentManagerSynchronization);

      lifetime.AddBracket(() => {
        // GetIUnknownForObject adds a reference; the Release in the closing action balances it.
        RdtPunk = Marshal.GetIUnknownForObject(myRdt.RawNotNull);
      }, () => {
        Marshal.Release(RdtPunk);
        RdtPunk = IntPtr.Zero;
      });
    }

    /// <summary>
    /// Returns null when the document has no mapped project file or that file is no longer valid;
    /// otherwise its full path.
    /// </summary>
    internal string TryGetMonikerByDocument(VsDocumentDevTen document) {
      IProjectFile projectFile = myDocumentToProjectFileMappingStorage.TryGetProjectFile(document);
      if (projectFile == null || !projectFile.IsValid())
        return null;

      return projectFile.Location.FullPath;
    }

    void Init_LockedDocuments(Lifetime lifetime, IDocumentOverProjectFileFactory factory, VsRunningDocumentTableEvents vsRunningDocumentTableEvents, VsDocumentManagerSynchronization vsDocumentManagerSynchronization) {
      VsRunningDocumentTableEvents rdtEvents = vsRunningDocumentTableEvents;

      // Seeding covers documents that were already open before this manager was created.
      myLockedDocumentsUnguarded.AddRange(myRdt.GetRunningDocumentsEnum());

      rdtEvents.AfterFirstDocumentLock.Advise(lifetime, args => {
        // A repeated first-lock report is logged as an error and ignored, so a cookie never enters
        // the set twice.
        if (myLockedDocumentsUnguarded.Contains(args.Value)) {
          Logger.LogError(string.Format("The doccookie {0} has already been reported for the first-document-lock.",
            args));
          return;
        }

        myLockedDocumentsUnguarded.Add(args.Value);
      });

      rdtEvents.BeforeLastDocumentUnlock.Advise(lifetime, args => {
        // An unlock for a cookie not in the set is logged and ignored.
        if (!myLockedDocumentsUnguarded.Contains(args.Value)) {
          Logger.LogError(string.Format("The doccookie {0} has already been reported for the last-document-unlock.", args));
          return;
        }

        myLockedDocumentsUnguarded.Remove(args.Value);
      });

      // Copies the existing cookies into the guarded set and forwards later changes; the
      // subscription is added to the lifetime so it ends with it.
      lifetime.Add(myLockedDocumentsUnguarded.FlowIntoGuarded_Replay(
        myLockedDocumentsGuarded, null, true, vsDocumentManagerSynchronization.UnguardedCallbacks, myLocks));

      myLockedDocumentsGuarded.PushForEachItem(doccookie => {
        VsDocumentDevTen document = null;

        // Project model lookup and document creation run under the read lock; tracking starts only
        // after the lock is released.
        myLocks.ExecuteWithReadLock(() => {
          VsHierarchyItem link = myRdt.GetDocumentInfo_HierarchyItem(doccookie);
          IProjectFile projectFile = myProjectModelSynchronizer.TryGetProjectItemByHierarchyItem(link, false) as IProjectFile;
          // A cookie whose hierarchy item maps to no project file gets no document.
          document = projectFile == null
                       ? null
                       : (VsDocumentDevTen) myDocumentsOnProjectFiles.GetOrCreateDocument(projectFile, factory);
        });

        // Without a document, an empty handle is returned and nothing is tracked.
        if (document == null)
          return Disposable.Empty;
        return document.TrackBufferChanges(doccookie);
      });

      if (TextControlManager.OptionTrace) {
        myLockedDocumentsUnguarded.LogChanges(lifetime, this);
        myLockedDocumentsGuarded.LogChanges(lifetime, this);
      }
    }
  }
}
