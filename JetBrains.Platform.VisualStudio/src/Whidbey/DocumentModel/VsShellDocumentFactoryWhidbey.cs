/*
 * Builds standalone editor documents from a text and a moniker, with no file behind them.
 * CreateIdeDocumentFromText first calls CreateTextBuffer, which asks the local registry for a new
 * in-process IDE text buffer, wraps it, sites it on the IDE service provider, tags it with the
 * moniker and fills it with the text. It then wraps that buffer in an operations handler and a
 * VsDocumentWhidbey, and links the handler back to the document. All dependencies are stored once
 * by the constructor and shared by every call.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.CommandProcessing;
using JetBrains.DocumentModel.Impl;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.ProjectModel;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Whidbey.DocumentModel
{
  /// <summary>
  /// Creates standalone IDE documents from text, each backed by a new IDE text buffer rather than a
  /// file.
  /// </summary>
  [ShellComponent]
  public class VsShellDocumentFactoryWhidbey : StandaloneShellDocumentFactory
  {
    [NotNull]
    private readonly DocumentModelDocumentManagerEvents myDocumentManagerEvents;
    [NotNull]
    private readonly IShellLocks myLocks;
    [NotNull]
    private readonly IVsFileChangeEx myVsFileChangeEx;
    /// <summary>
    /// Used only to create the text buffer instance through its ILocalRegistry interface.
    /// </summary>
    [NotNull]
    private readonly ILocalRegistry2 myLocalRegistry2;
    /// <summary>
    /// Its value becomes the site of each new buffer, through which the buffer can reach IDE
    /// services.
    /// </summary>
    [NotNull]
    private readonly RawVsServiceProvider myRawVsServiceProvider;
     [NotNull] 
    private readonly DocumentChangeManager myDocumentChangeManager;
    [NotNull]
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;
    [NotNull]
    private readonly VsCommandProcessor myVsCommandProcessor;
    [NotNull]
    private readonly IFileSystemTracker myFileSystemTracker;
    [NotNull]
    private readonly IDocumentMarkupManager myDocumentMarkupManager;

    /// <summary>
    /// Lifetime, settings, change manager and command processor parameters go only to the base
    /// factory; locks, the document change manager and the IDE command processor are both passed on
    /// and kept here.
    /// </summary>
    public VsShellDocumentFactoryWhidbey(
      Lifetime lifetime,
      DocumentModelDocumentManagerEvents documentManagerEvents,
      IShellLocks locks,
      IVsFileChangeEx vsFileChangeEx,
      DocumentSettings documentSettings,
      ILocalRegistry2 localRegistry2,
      RawVsServiceProvider rawVsServiceProvider,
      DocumentChangeManager documentChangeManager,
      ChangeManager changeManager,
      VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
       [NotNull] VsCommandProcessor vsCommandProcessor,
       [NotNull] IFileSystemTracker fileSystemTracker,
      [NotNull] IDocumentMarkupManager documentMarkupManager,
      [NotNull] DocumentCommandProcessor documentCommandProcessor)
      : base(lifetime, locks, documentSettings, documentChangeManager, changeManager, vsCommandProcessor, documentCommandProcessor)
    {
      myDocumentManagerEvents = documentManagerEvents;
      myLocks = locks;
      myVsFileChangeEx = vsFileChangeEx;
      myLocalRegistry2 = localRegistry2;
      myRawVsServiceProvider = rawVsServiceProvider;
      myDocumentChangeManager = documentChangeManager;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myVsCommandProcessor = vsCommandProcessor;
      myFileSystemTracker = fileSystemTracker;
      myDocumentMarkupManager = documentMarkupManager;
    }

    /// <summary>
    /// Returns a buffer that is already sited, tagged and filled, so callers can attach a handler
    /// to it at once.
    /// </summary>
    [NotNull]
    private IVsTextBuffer CreateTextBuffer([NotNull] string moniker, [NotNull] string sInitialContent)
    {
      if (moniker == null) throw new ArgumentNullException("moniker");
      if (sInitialContent == null) throw new ArgumentNullException("sInitialContent");
      IVsTextBuffer result;

      IntPtr punkIUnknown;
      // Both GUIDs are read from the interop types, so the buffer class is created and queried for
      // the text buffer interface it implements.
      Guid riid = typeof(Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer).GUID;
      Guid clsid = typeof(Microsoft.VisualStudio.TextManager.Interop.VsTextBufferClass).GUID;
      ((ILocalRegistry)myLocalRegistry2).CreateInstance(clsid, null, ref riid, (uint)Win32Declarations.CLSCTX_INPROC_SERVER, out punkIUnknown).AssertSucceeded();
      try
      {
        // GetObjectForIUnknown adds its own reference to the runtime callable wrapper, so the raw
        // reference from CreateInstance is released in finally even if wrapping throws.
        result = new IVsTextBuffer((Microsoft.VisualStudio.TextManager.Interop.IVsTextBuffer)Marshal.GetObjectForIUnknown(punkIUnknown));
      }
      finally
      {
        // Releasing here balances CreateInstance; the wrapper keeps the buffer alive afterwards.
        Marshal.Release(punkIUnknown);
      }

      ((IObjectWithSite)result.RawNotNull).SetSite(myRawVsServiceProvider.Value);

      // The moniker is stored in the buffer's user data under the moniker key rather than on the
      // document.
      result.SetUserData(VsTextBufferGuids.Moniker, moniker);

      // An empty string is accepted and gives an empty buffer; only null is rejected above.
      result.InitializeContent(sInitialContent);

      return result;
    }

    /// <summary>
    /// The ensure-writable callback is supplied by the caller because these documents have no
    /// project file to check out.
    /// </summary>
    public override IDocument CreateIdeDocumentFromText(string text, string moniker, Func<IDocument, ModificationCookie> ensureWritableHandler)
    {
      // All three checks run before any IDE buffer is created, so a null argument leaves nothing
      // behind.
      if (text == null) throw new ArgumentNullException("text");
      if (moniker == null) throw new ArgumentNullException("moniker");
      if (ensureWritableHandler == null) throw new ArgumentNullException("ensureWritableHandler");
      // Each call makes a new buffer, so two documents created from the same text and moniker do
      // not share a buffer.
      IVsTextBuffer vsTextBuffer = CreateTextBuffer(moniker, text);

      // The null last argument leaves the handler without that dependency, as this document is not
      // tied to a project file.
      VsDocumentOperationsHandlerWhidbey vsDocumentOperationsHandler = new VsDocumentOperationsHandlerWhidbey(vsTextBuffer, myLocks, myVsFileChangeEx, myVsDocumentManagerSynchronization, myVsCommandProcessor, myFileSystemTracker, null);

      // The document joins the shell-level transaction manager from the base factory, as there is
      // no solution transaction manager for it.
      VsDocumentWhidbey vsDocument = new VsDocumentWhidbey(myDocumentManagerEvents, ShellProjectDocumentTransactionManager, vsDocumentOperationsHandler,
        ensureWritableHandler,
        myLocks, myDocumentChangeManager, myDocumentMarkupManager);

      // Closes the loop between handler and document, which must exist before the document is
      // handed out.
      vsDocumentOperationsHandler.SetDocument(vsDocument);

      // The document is returned with no file-change tracking of its own beyond what the handler
      // sets up from the buffer.
      return vsDocument;
    }
  }
}
