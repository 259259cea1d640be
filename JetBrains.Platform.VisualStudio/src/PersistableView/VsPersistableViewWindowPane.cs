/*
 * Hosts a Windows Forms content control as a Visual Studio document editor, with one object acting
 * as the window pane, the document data and the persistable view. OpenVsEditor may run only once.
 * It asks the shell to open a specific editor with this object as the existing document data,
 * wraps the returned frame and attaches the content control's window to it. A lifetime ties
 * everything together: a Close from Visual Studio on either doc data interface terminates it, and
 * termination closes the frame with a save prompt. The document's dirty flag is pushed to whatever
 * IVsPersistDocData2 sits in VsPersistDocData2, and save requests from the shell fire the
 * document's SaveRequested signal. A nested command target handles Save and FileClose itself and
 * passes other commands to the optional OleCommandTarget.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.IDE;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Interop;
using JetBrains.UI.PersistableDocument;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.WindowManagement;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsUIShellOpenDocument = Microsoft.VisualStudio.Shell.Interop.IVsUIShellOpenDocument;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;
using VsShell = JetBrains.VsIntegration.Interop.Declarations.VsShell;

namespace JetBrains.VsIntegration.PersistableView
{
  /// <summary>
  /// Implements <see cref="WindowPane"/> which supports some of the functionalities
  /// which <see cref="IPersistableView"/> needs to raises (notably <c>IOleCommandTarget</c>
  /// in our case) but need to be explicited here, as there seem to be no support in the
  /// Managed Package Framework for it.
  /// </summary>
  [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters",
    Justification = "May be other language than eng possible here, but we should not be affected")]
  internal class VsPersistableViewWindowPane : WindowPane, IVsPersistDocData2, IVsPersistDocData, IPersistableView, IVsExtensibleObject
  {
    /// <summary>
    /// Returned from GetService for IOleCommandTarget requests; it keeps a back reference to this
    /// pane.
    /// </summary>
    private readonly MyCommandTarget myCommandTarget;
    private readonly Guid myEditorFactoryTypeGuid;
    /// <summary>
    /// Terminated by VsCloseCore; its lifetime bounds the dirty-state subscription, the frame
    /// attachment and the close action registered in the constructor.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition;
    private readonly VsPersistableViewManager.PersistableDocumentRegisteredInVsHierarchy myPerDocVs;
    [NotNull] private readonly Control myContentControl;
    [NotNull] private readonly Lifetime myLifetime;
    /// <summary>
    /// Set by the first OpenVsEditor so a second call throws; one pane backs exactly one document
    /// tab.
    /// </summary>
    private bool myIsEverOpened;
    /// <summary>
    /// Stays unset until OpenVsEditor, so members check IsNotNull or IsNull before touching it.
    /// </summary>
    private IVsWindowFrame myVsWindowFrame;
    /// <summary>
    /// Receives every command that MyCommandTarget does not answer itself; when null, those
    /// commands are reported as not supported.
    /// </summary>
    [CanBeNull] IOleCommandTarget myOleCommandTarget;
    WindowFrame myJetWindowFrame;


    /// <summary>
    /// When set, it receives the document's dirty flag and serves the doc data methods that
    /// delegate to it; while null, those methods report defaults and S_OK.
    /// </summary>
    [NotNull] public readonly IProperty<IVsPersistDocData2> VsPersistDocData2 =
      new Property<IVsPersistDocData2>("WindowPanePersistDocData");


    public VsPersistableViewWindowPane(
      [NotNull] LifetimeDefinition lifetimeDefinition,
      [NotNull] VsPersistableViewManager.PersistableDocumentRegisteredInVsHierarchy perdoc,
      [NotNull] EitherControl content,
      Guid editorFactoryTypeGuid)
      : base(null)
    {
      if (lifetimeDefinition == null)
        throw new ArgumentNullException("lifetimeDefinition");
      if (perdoc == null)
        throw new ArgumentNullException("perdoc");
      if (content == null)
        throw new ArgumentNullException("content");
      myCommandTarget = new MyCommandTarget(this);
      myLifetimeDefinition = lifetimeDefinition;
      myLifetime = lifetimeDefinition.Lifetime;
      myEditorFactoryTypeGuid = editorFactoryTypeGuid;
      myPerDocVs = perdoc;

      // Filling the pane keeps the content covering the whole area of the window that Visual
      // Studio hosts.
      myContentControl = (Control)content;
      myContentControl.Dock = DockStyle.Fill;

      // Ending the lifetime from any side, including a Close on the doc data, closes the Visual
      // Studio frame too.
      myLifetime.AddAction(() => JetCloseCore());

      // For each non-null value the property takes, this subscribes to IsDirty changes for that
      // value's lifetime only, so replacing the value drops the old subscription; a change to true
      // sends 1 and a change to false sends 0.
      VsPersistDocData2.ForEachValue_NotNull(
        myLifetime,
        (lifePerdata, perdata) => myPerDocVs.PersistableDocument.IsDirty.Change.
          Advise_HasNew(lifePerdata, args => perdata.SetDocDataDirty(args.New ? 1 : 0)));

      if (PersistableViewManager.OptionTrace)
      {
        // Diagnostics only: when tracing is on, logs property changes, dirty changes and save
        // requests for the lifetime of the pane.
        VsPersistDocData2.LogChanges(myLifetime, this);
        myPerDocVs.PersistableDocument.IsDirty.LogChanges(myLifetime, this);
        myPerDocVs.PersistableDocument.SaveRequested.LogFirings(myLifetime, this);
      }
    }


    [CanBeNull]
    public IOleCommandTarget OleCommandTarget
    {
      get { return myOleCommandTarget; }
      set { myOleCommandTarget = value; }
    }


    /// <summary>
    /// This should be the only place in the whole ReSharper code where we need to directly 
    /// reference <see cref="WindowFrame"/>.
    /// </summary>
    public WindowFrame JetWindowFrame
    {
      get { return myJetWindowFrame; }
      private set { myJetWindowFrame = value; }
    }


    /// <summary>
    /// The method is unsafe because the content control's handle is passed on as a raw window
    /// pointer.
    /// </summary>
    internal unsafe void OpenVsEditor(
      [NotNull] IVsUIShellOpenDocument ivsUiShellOpenDocument,
      [NotNull] RawVsServiceProvider serviceProviderForEditor,
      [NotNull] VsWindowFrameManager vsWindowFrameManager,
      [NotNull] WindowsMessageHookManager windowsMessageHookManager)
    {
      if (serviceProviderForEditor == null)
        throw new ArgumentNullException("serviceProviderForEditor");
      if (ivsUiShellOpenDocument == null)
        throw new ArgumentNullException("ivsUiShellOpenDocument");
      if (vsWindowFrameManager == null)
        throw new ArgumentNullException("vsWindowFrameManager");
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");

      // Opening after the lifetime has ended, or a second time, is rejected before any shell call
      // is made.
      myLifetime.AssertIsAlive();
      if (myIsEverOpened)
        throw new InvalidOperationException(
          "This window pane has already been opened as a document tab, and cannot be reused.");
      myIsEverOpened = true;

      // GetIUnknownForObject adds a COM reference. The finally block releases it whether or not
      // the editor opened, and the shell keeps its own reference if it stores the pointer.
      IntPtr ptrIUnknown = Marshal.GetIUnknownForObject(this);
      try
      {
        Guid logicalViewType = VSConstants.LOGVIEWID_Primary;
        Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame vsWindowFrame;
        Guid editorFactory = myEditorFactoryTypeGuid;
        // Passes this object as the existing document data, with the moniker used both as the
        // document name and as the owner caption, no physical view and the primary logical view; a
        // failing HRESULT is reported through AssertSucceeded.
        ivsUiShellOpenDocument.OpenSpecificEditor(
          0,
          myPerDocVs.PersistableDocument.Moniker,
          ref editorFactory,
          null,
          ref logicalViewType,
          myPerDocVs.PersistableDocument.Moniker,
          (IVsUIHierarchy)myPerDocVs.VsHierarchyItem.Hierarchy,
          (uint)myPerDocVs.VsHierarchyItem.ItemId,
          ptrIUnknown,
          serviceProviderForEditor.Value,
          out vsWindowFrame).AssertSucceeded("Could not open the custom editor for the persistable view.");
        myVsWindowFrame = new IVsWindowFrame(vsWindowFrame);
      }
      finally
      {
        Marshal.Release(ptrIUnknown);
      }

      // The content window is attached only for the pane's lifetime, so it is detached when the
      // lifetime ends.
      JetWindowFrame = vsWindowFrameManager.CreateFromVsWindowFrame(myVsWindowFrame);
      JetWindowFrame.AttachToRootParentLive(myLifetime, (void*)myContentControl.Handle, windowsMessageHookManager);
    }


    // ReSharper disable RedundantOverridenMember
    protected override object GetService(Type serviceType)
    {
      // Visual Studio reaches MyCommandTarget through this lookup, which lets the pane handle
      // commands without implementing IOleCommandTarget itself.
      if (typeof (IOleCommandTarget) == serviceType)
        return myCommandTarget;

      return base.GetService(serviceType);
    }
    // ReSharper restore RedundantOverridenMember


    /// <remarks>
    /// While *how* this works is still a little bit magic, it's pretty straightforward in that
    /// this implementation is necessary so that any active ReSharper feature keeps working even
    /// if the actual payload editor is not a part of the <c>IWin32Window</c>
    /// that was provided to this window frame in a call to
    /// <see cref="HookManagerWindowPlugin.AttachLifetimeToWindow"/>. That window
    /// we do host is kind of meaningless, because it serves to provid its <c>HWND</c>
    /// to the window manager from Visual Studio (see notes for 
    /// <see cref="HookManagerWindowPlugin.AttachLifetimeToWindow"/>), but its not
    /// what the user end up actually interacting with.
    /// </remarks>
    protected unsafe override bool PreProcessMessage(ref Message m)
    {
      // Keyboard preprocessing is routed to whichever control inside the content window has focus.
      // If the focused window is missing, lies outside the content window, or belongs to no
      // Windows Forms control, false is returned and Visual Studio handles the message normally.
      var vsWindowFrameHandle = User32Dll.GetFocus();
      if (vsWindowFrameHandle == null)
        return false;

      if (User32Dll.IsChild((void*)Window.Handle, vsWindowFrameHandle) == 0)
        return false;

      // FromChildHandle also finds the control when the focused window is a native child of it, by
      // walking up its parents.
      var activeControl = Control.FromChildHandle((IntPtr)vsWindowFrameHandle);
      if (activeControl == null)
        return false;

      return activeControl.PreProcessMessage(ref m);
    }


    public override IWin32Window Window
    {
      // The content control is the window whose handle Visual Studio places in the frame.
      get { return myContentControl; }
    }


    #region IPersistableView implementation

    void IPersistableView.Open()
    {
      // Before OpenVsEditor has run there is no frame, and Open does nothing.
      if (myVsWindowFrame.IsNotNull)
        // Note that this only activated the window frame, it does not really 
        // gets the text editor focused.
        myVsWindowFrame.Show();
    }


    void IPersistableView.Close()
    {
      JetCloseCore();
    }


    [NotNull]
    WindowFrame IPersistableView.WindowFrame
    {
      get { return JetWindowFrame; }
    }

    #endregion


    /// <summary>
    /// Reached from IPersistableView.Close and from lifetime termination, including the termination
    /// that follows a doc data Close from Visual Studio. CatchSilent logs any exception from
    /// CloseFrame and does not rethrow it, so neither path fails the caller.
    /// </summary>
    private void JetCloseCore()
    {
      // This will trigger SaveDocData if required
      // If the window is closing because VS is exiting, closing the window frame raise an exception inside VS
      // See TW-12615 TW-13245
      if (myVsWindowFrame.IsNotNull)
        Logger.CatchSilent(() => myVsWindowFrame.CloseFrame(VsShell.FRAMECLOSE.PromptSave));
    }


    #region IPersistableView implementation

    public PersistableDocument Document
    {
      get { return myPerDocVs.PersistableDocument; }
    }


    public string ViewCaption
    {
      get
      {
        // Before the editor is opened, the getter returns the fixed text "Unknown" and the setter
        // has no effect.
        return myVsWindowFrame.IsNull? "Unknown" :
          myVsWindowFrame.GetProperty<string>(VsShell.VSFPROPID.VSFPROPID_OwnerCaption);
      }
      set
      {
        if (myVsWindowFrame.IsNotNull)
          myVsWindowFrame.SetProperty(VsShell.VSFPROPID.VSFPROPID_OwnerCaption, value);
      }
    }

    #endregion


    #region IVsExtensibleObject Members

    /// <summary>
    /// A placeholder object is handed back together with E_FAIL, so callers get no automation
    /// object for any property name.
    /// </summary>
    public int GetAutomationObject(string pszPropName, out object ppDisp)
    {
      // We need to give up here, because it is only because we are claiming 
      // that we support IVsExtensibleObject that we get VSConstants.S_OK.
      ppDisp = new object();

      return VSConstants.E_FAIL;
    }

    #endregion
    
    
    #region IVsPersistDocData2 Members

    int IVsPersistDocData2.Close()
    {
      return VsCloseCore();
    }

    int IVsPersistDocData.Close()
    {
      return VsCloseCore();
    }

    /// <summary>
    /// Both Close variants end up here. Terminating the lifetime closes the frame, ends
    /// subscriptions and detaches the content window, and the result is always S_OK.
    /// </summary>
    private int VsCloseCore()
    {
      myLifetimeDefinition.Terminate();
      return VSConstants.S_OK;
    }


    public int GetGuidEditorType(out Guid pClassID)
    {
      pClassID = myEditorFactoryTypeGuid;
      return VSConstants.S_OK;
    }


    /// <summary>
    /// With no delegate the document is reported as clean, even when the document's own IsDirty is
    /// true.
    /// </summary>
    public int IsDocDataDirty(out int pfDirty)
    {
      if (VsPersistDocData2.Value == null)
      {
        pfDirty = 0;
        return VSConstants.S_OK;
      }
      else
        return VsPersistDocData2.Value.IsDocDataDirty(out pfDirty);
    }


    /// <summary>
    /// The document is always reported as writable.
    /// </summary>
    public int IsDocDataReadOnly(out int pfReadOnly)
    {
      pfReadOnly = 0;
      return VSConstants.S_OK;
    }


    /// <summary>
    /// The document is always reported as not reloadable, and ReloadDocData below accepts calls
    /// without doing anything.
    /// </summary>
    public int IsDocDataReloadable(out int pfReloadable)
    {
      pfReloadable = 0;
      return VSConstants.S_OK;
    }


    public int LoadDocData(string pszMkDocument)
    {
      if (VsPersistDocData2.Value == null)
        return VSConstants.S_OK;
      else
        return VsPersistDocData2.Value.LoadDocData(pszMkDocument);
    }


    /// <summary>
    /// Registration, reload, rename and read-only changes are accepted with S_OK and ignored.
    /// </summary>
    public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
    {
      return VSConstants.S_OK;
    }


    public int ReloadDocData(uint grfFlags)
    {
      return VSConstants.S_OK;
    }


    public int RenameDocData(uint grfAttribs,
                             IVsHierarchy pHierNew,
                             uint itemidNew,
                             string pszMkDocumentNew)
    {
      return VSConstants.S_OK;
    }


    /// <summary>
    /// Nothing is written here. The document's SaveRequested subscribers do the saving, and the
    /// shell is told that the name is unchanged and the save was not cancelled, whatever those
    /// handlers do.
    /// </summary>
    public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
    {
      myPerDocVs.PersistableDocument.SaveRequested.Fire();
      pbstrMkDocumentNew = null;
      pfSaveCanceled = 0;
      return VSConstants.S_OK;
    }

    #endregion


    #region IVsPersistDocData2 Members

    public int SetDocDataDirty(int fDirty)
    {
      // The delegate's HRESULT is ignored, and S_OK is always returned.
      if (VsPersistDocData2.Value != null)
        VsPersistDocData2.Value.SetDocDataDirty(fDirty);

      return VSConstants.S_OK;
    }


    public int SetDocDataReadOnly(int fReadOnly)
    {
      return VSConstants.S_OK;
    }


    public int SetUntitledDocPath(string pszDocDataPath)
    {
      // Without a delegate the untitled path is accepted and ignored.
      if (VsPersistDocData2.Value == null)
        return VSConstants.S_OK;
      else
        return VsPersistDocData2.Value.SetUntitledDocPath(pszDocDataPath);
    }

    #endregion


    /// <summary>
    /// Answers commands for the pane by handling Save and FileClose from the standard 97 command
    /// set locally and forwarding the rest to the owner's OleCommandTarget.
    /// </summary>
    private class MyCommandTarget : IOleCommandTarget
    {
      // OLECMDERR_E_NOTSUPPORTED
      private const int OleCmdErrNotSupported = unchecked((int)0x80040100);

      private readonly VsPersistableViewWindowPane myOwner;


      public MyCommandTarget(VsPersistableViewWindowPane owner)
      {
        myOwner = owner;
      }


      #region IOleCommandTarget Members

      public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
      {
        // Save is turned into SaveDocData with flags 0, and its outputs are discarded. Other
        // standard 97 commands fall through to forwarding.
        if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97)
        {
          var s97CmdId = (VSConstants.VSStd97CmdID)nCmdID;
          switch (s97CmdId)
          {
            case VSConstants.VSStd97CmdID.Save:
              string path;
              int saveCanceled;
              myOwner.SaveDocData(0, out path, out saveCanceled);
              return VSConstants.S_OK;
          }
        }

        if (myOwner.OleCommandTarget == null)
          return OleCmdErrNotSupported;
        else
          return myOwner.OleCommandTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
      }


      /// <summary>
      /// Every array entry is visited, using the array length rather than cCmds. For example, a
      /// batch of Save and Cut fills in the Save entry, marks Cut as unhandled and forwards the
      /// whole batch, including the already-filled Save entry; with no outer target the result is
      /// then not-supported.
      /// </summary>
      public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
      {
        if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97)
        {
          var allProcessed = true;
          for (var i = 0; i < prgCmds.Length; ++i)
          {
            var s97CmdId = (VSConstants.VSStd97CmdID)prgCmds[i].cmdID;
            switch (s97CmdId)
            {
              case VSConstants.VSStd97CmdID.Save:
                prgCmds[i].cmdf = (int)(
                  OLECMDF.OLECMDF_SUPPORTED | // Support the command
                  OLECMDF.OLECMDF_ENABLED);
                break;
              case VSConstants.VSStd97CmdID.FileClose:
                // For some reason, setting these two flags
                // (without the OLECMDF_SUPPORTED one) seem to cause
                // VS 8 not to ask us for the status at all
                // for Ctrl+Shift+W (without a Focus() trigger).
                prgCmds[i].cmdf = (int)(
                  OLECMDF.OLECMDF_ENABLED |
                  OLECMDF.OLECMDF_INVISIBLE);
                break;
              default:
                allProcessed = false;
                break;
            }
          }

          // S_OK is returned only when every entry is Save or FileClose; an empty array also
          // counts as fully handled.
          if (allProcessed)
            return VSConstants.S_OK;
        }

        if (myOwner.OleCommandTarget == null)
          return OleCmdErrNotSupported;
        else
          return myOwner.OleCommandTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
      }
      #endregion
    }
  }
}
