/*
 * Supplies the Visual Studio implementation of PersistableViewManager. Creating a view first
 * registers the document as an item in this manager's own VsUIHierarchy, then wraps it in a
 * VsPersistableViewWindowPane that carries the editor factory's type GUID, and finally opens it as
 * a VS editor. CreateTextControl accepts only such panes. It builds an empty IDE document for the
 * view's moniker, embeds a VS code editor in the view's window frame, and wires the document's
 * persistence data and command routing into the pane. Each view's lifetime definition is linked
 * with the manager's lifetime, and the nested class keeps the hierarchy item and its icons alive
 * for the view's lifetime.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.IDE;
using JetBrains.TextControl;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Icons;
using JetBrains.UI.PersistableDocument;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.Interop.WinApi;
using JetBrains.VsIntegration.CodeEditorEmbedding;
using JetBrains.VsIntegration.WindowManagement;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.DocumentModel;

namespace JetBrains.VsIntegration.PersistableView
{
  [ShellComponent]
  internal class VsPersistableViewManager : PersistableViewManager
  {
    /// <summary>
    /// A single hierarchy is created in the constructor from the product descriptor, and every
    /// persistable document is added to it as an item.
    /// </summary>
    private readonly VsUIHierarchy myVsUiHierarchy;
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    private readonly IShellDocumentFactory myShellDocumentFactory;
    private readonly ITextControlManager myTextControlManager;
    private readonly IVsUIShellOpenDocument myVsUiShellOpenDocument;
    private readonly RawVsServiceProvider myServiceProviderForEditor;
    private readonly VsWindowFrameManager myVsWindowFrameManager;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly IThemedIconManager myThemedIconManager;
    /// <summary>
    /// Only the runtime type GUID of this object is used, as the editor identifier passed to each
    /// new pane.
    /// </summary>
    private readonly VsPersistableViewEditorFactory myVsPersistableViewEditorFactory;

    public VsPersistableViewManager(
      Lifetime lifetime, IShellLocks locks, IShellDocumentFactory shellDocumentFactory, 
      ITextControlManager textControlManager, IVsUIShellOpenDocument vsUiShellOpenDocument,
      RawVsServiceProvider vsServiceProviderRaw, VsWindowFrameManager vsWindowFrameManager,
      IApplicationDescriptor product, WindowsMessageHookManager hookman, 
      IThemedIconManager themedIconManager, VsPersistableViewEditorFactory vsPersistableViewEditorFactory)
    {
      myLifetime = lifetime;
      myLocks = locks; myShellDocumentFactory = shellDocumentFactory;
      myTextControlManager = textControlManager; myVsUiShellOpenDocument = vsUiShellOpenDocument;
      myServiceProviderForEditor = vsServiceProviderRaw; myVsWindowFrameManager = vsWindowFrameManager;
      myWindowsMessageHookManager = hookman; myVsUiHierarchy = new VsUIHierarchy(product);
      myThemedIconManager = themedIconManager; myVsPersistableViewEditorFactory = vsPersistableViewEditorFactory;
    }

    public override IPersistableView CreatePersistableView
      ([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] PersistableDocument persistableDocument, [NotNull] EitherControl contentControl)
    {
      if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
      if (persistableDocument == null) throw new ArgumentNullException("persistableDocument");
      if (contentControl == null) throw new ArgumentNullException("contentControl");

      // Links the caller's definition with a fresh child of the manager's lifetime, so the view
      // does not outlive this component.
      Lifetimes.Synchronize(Lifetimes.Define(myLifetime), lifetimeDefinition);

      // Registered under the view's lifetime, so the hierarchy item and its icons go away when the
      // view closes.
      var persistableDocRegistered = new PersistableDocumentRegisteredInVsHierarchy(
        lifetimeDefinition.Lifetime, persistableDocument, myVsUiHierarchy, myThemedIconManager);

      var persistableView = new VsPersistableViewWindowPane(
        lifetimeDefinition, persistableDocRegistered, contentControl, myVsPersistableViewEditorFactory.GetType().GUID);

      // The editor is opened only after the pane holds its hierarchy registration.
      persistableView.OpenVsEditor(myVsUiShellOpenDocument, myServiceProviderForEditor, myVsWindowFrameManager, myWindowsMessageHookManager);
      return persistableView;
    }

    public override IWinFormTextControl CreateTextControl(IPersistableView persistableView)
    {
      if (persistableView == null) throw new ArgumentNullException("persistableView");
      var pane = persistableView as VsPersistableViewWindowPane;
      // Other view types are rejected because the pane's VsPersistDocData2 and OleCommandTarget
      // are set below.
      if (pane == null) throw new ArgumentException(string.Format("The persistable view {0} must implement {1}.", StringUtil.QuoteIfNeeded(persistableView.ToString()), StringUtil.QuoteIfNeeded(typeof(VsPersistableViewWindowPane).AssemblyQualifiedName)), "persistableView");
      
      IDocument vsDocument = null;
      // The document is created under the write lock with empty text and the view's moniker, and
      // its writability callback always reports SUCCESS, so edits are never blocked by that check.
      myLocks.ExecuteWithWriteLock(() => vsDocument = myShellDocumentFactory.CreateIdeDocumentFromText("", persistableView.Document.Moniker, doc => new ModificationCookie(EnsureWritableResult.SUCCESS)));
      
      var textControl = myTextControlManager.CreateTextControl<VsCodeEditorControl>(new CreateVsCodeEditorParams(vsDocument, persistableView.WindowFrame));
      
      // A disposable document is disposed when the editor's lifetime ends.
      if (vsDocument is IDisposable) textControl.VsTextControl.Lifetime.AddDispose((IDisposable)vsDocument);

      var doc = vsDocument as VsDocumentCommon;
      // For as long as the editor lives, the document's persistence data is pushed into the pane's
      // VsPersistDocData2.
      if (doc != null)
        doc.PersistDocData.FlowInto(textControl.VsTextControl.Lifetime, pane.VsPersistDocData2);

      // Commands arriving at the pane are forwarded to the new text control from here on.
      pane.OleCommandTarget = textControl;
      return textControl;
    }

    /// <summary>
    /// Keeps a persistable document registered as a hierarchy item and keeps the item's icon
    /// current, for one lifetime.
    /// </summary>
    public class PersistableDocumentRegisteredInVsHierarchy
    {
      private readonly Lifetime myLifetime;

      public readonly PersistableDocument PersistableDocument;
      private VsHierarchyItem myVsHierarchyItem;

      /// <summary>
      /// The field is null once the lifetime has ended, and the assert makes such late reads fail
      /// loudly instead of returning null.
      /// </summary>
      public VsHierarchyItem VsHierarchyItem
      {
        get
        {
          myLifetime.AssertIsAlive();
          return myVsHierarchyItem;
        }
      }

      public unsafe PersistableDocumentRegisteredInVsHierarchy([NotNull] Lifetime lifetime, [NotNull] PersistableDocument perdoc, [NotNull] VsUIHierarchy vsUiHierarchy, [NotNull] IThemedIconManager themedIconManager)
      {
        if (lifetime == null) throw new ArgumentNullException("lifetime");
        if (perdoc == null) throw new ArgumentNullException("perdoc");
        if (vsUiHierarchy == null) throw new ArgumentNullException("vsUiHierarchy");
        if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");

        myLifetime = lifetime;
        PersistableDocument = perdoc;

        var hitem = new VsHierarchyItem(vsUiHierarchy, vsUiHierarchy.AddItem(lifetime, perdoc.Moniker));
        // The field holds the item only while the lifetime is alive.
        lifetime.AddBracket(() => myVsHierarchyItem = hitem, () => myVsHierarchyItem = null);
        // Converts a bitmap to an HICON and destroys that handle when the bitmap's own lifetime
        // ends.
        Func<Lifetime, Bitmap, IntPtr> FBmpToHIcon = (lifeBmp, bmp) =>
        {
          IntPtr hIcon = bmp.GetHicon(); // It is only 32x32. Oh well.
          lifeBmp.AddAction(() => User32Dll.DestroyIcon((void*)hIcon));
          return hIcon;
        };
        // For each non-null icon ID, its live 96-dpi bitmap is converted to an HICON and set on
        // the item. When the ID or the bitmap changes, the inner lifetimes end and the previous
        // handle is destroyed, while the new handle replaces it on the item.
        perdoc.Icon.ForEachValue_NotNull(lifetime, (lifeIconid, iconid) =>
          themedIconManager.Icons[iconid].LiveGdipBitmap96
            .Select(lifeIconid, "ToHIcon", FBmpToHIcon)
            .ForEachValue(lifeIconid, (lifeHIcon, hIcon) =>
              vsUiHierarchy.SetIcon(lifeHIcon, hitem.ItemId, (void*)hIcon))); // By design - don't clear. We can just replace them!
      }
    }
  }
}
