/*
 * For every WPF text view the collector reports, this solution component tries to build the
 * parameters for a VsTextControlDevTen and, when it succeeds, creates that control and ties it to
 * the view's own lifetime. The parameters come from a chain walked under a read lock: view to
 * window frame, to text buffer, to the buffer's moniker, to the running document table entry, to
 * the project file and finally to the document. Any missing link yields null and no control. Along
 * the way the window frame is wrapped and attached to the root parent of the HwndSource hosting
 * the view. The nested class wraps an existing text control so it also exposes a WinForms content
 * control hosting the WPF view host, and every other member forwards to the wrapped control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.Interop.Declarations.TextManager;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.TextControl;
using JetBrains.VsIntegration.WindowManagement;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  [SolutionComponent]
  internal sealed class VsAttachTextControlsToTextViews
  {
    /// <summary>
    /// All subscriptions made here are bound to the component lifetime, so they stop when the
    /// solution component is torn down.
    /// </summary>
    public VsAttachTextControlsToTextViews(Lifetime lifetime, [NotNull] VsTextViewCollectorDevTen vsTextViewsCollector, TextControlCreator textControlCreator, IVsRunningDocumentTable rdt, IShellLocks invocator, VsWindowFrameManager vsWindowFrameManager, ISolution solution, JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService, ProjectModelSynchronizer pms, WindowsMessageHookManager hookman)
    {
      // Only when the trace option is on are additions and removals in the guarded view collection
      // logged.
      if (TextControlManager.OptionTrace)
        vsTextViewsCollector.VsTextViewsGuarded.LogChanges(lifetime, this);
      // The delegate receives a lifetime for each view. The created control is added to that
      // lifetime, so it is disposed when that lifetime ends.
      vsTextViewsCollector.VsTextViewsGuarded.ForEachItem(lifetime, delegate(Lifetime lifetimeTextView, IWpfTextView textView)
      {
        // Reading Value resolves the lazy adapters service only when a view is actually processed.
        CreateVsTextControlDevTenParams createVsTextControlDevTenParams = TryGetCreateParams(textView, rdt, vsWindowFrameManager, invocator, solution, vsEditorAdaptersFactoryService.Value, pms, hookman);
        // A null result means the view could not be mapped to a solution document, and such views
        // simply get no text control.
        if (createVsTextControlDevTenParams != null)
          lifetimeTextView.Add(textControlCreator.CreateTextControl<VsTextControlDevTen>(createVsTextControlDevTenParams));
      });
    }

    /// <summary>
    /// Returns null at the first missing link in the chain. It throws only for a null view or when
    /// the resolved document is not a VsDocumentWhidbey.
    /// </summary>
    [CanBeNull]
    [Guard(Rgc.Guarded)]
    private static CreateVsTextControlDevTenParams TryGetCreateParams([NotNull] IWpfTextView view, IVsRunningDocumentTable rdt, VsWindowFrameManager vsWindowFrameManager, IShellLocks invocator, ISolution solution, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService, ProjectModelSynchronizer pms, WindowsMessageHookManager hookman)
    {
      if (view == null)
        throw new ArgumentNullException("view");
      CreateVsTextControlDevTenParams createVsTextControlDevTenParams;
      // The read lock covers the whole lookup chain, and the using block releases it even when a
      // step throws.
      using (IDisposable usingReadLock = invocator.UsingReadLock())
      {
        IVsWindowFrame windowFrame = view.TryGetWindowFrame(vsEditorAdaptersFactoryService);
        if (windowFrame.IsNull)
        {
          createVsTextControlDevTenParams = null;
        }
        else
        {
          IVsTextBuffer vsTextBuffer = view.TextBuffer.TryGetIVsTextBuffer(vsEditorAdaptersFactoryService);
          if (vsTextBuffer.IsNull)
          {
            createVsTextControlDevTenParams = null;
          }
          else
          {
            // The buffer's moniker is the key used to look the document up in the running document
            // table. An empty or missing moniker ends the chain with null.
            string userData = vsTextBuffer.GetUserData<string>(VsTextBufferGuids.Moniker);
            if (StringUtil.IsEmpty(userData))
            {
              createVsTextControlDevTenParams = null;
            }
            else
            {
              VsHierarchyItem hierarchyItem = rdt.FindAndLockDocument_TryGetHierarchyItemByMoniker(userData);
              if (hierarchyItem == null)
              {
                createVsTextControlDevTenParams = null;
              }
              else
              {
                // This may create a project item for the hierarchy item, not only find one, and
                // returns null when neither is possible.
                IProjectFile projectFile = pms.TryGetOrCreateProjectItemByHierarchyItem(hierarchyItem);
                if (projectFile == null)
                {
                  createVsTextControlDevTenParams = null;
                }
                else
                {
                  IDocument orCreateDocument = solution.GetComponent<DocumentManager>().GetOrCreateDocument(projectFile);
                  if (orCreateDocument == null)
                  {
                    createVsTextControlDevTenParams = null;
                  }
                  else
                  {
                    // A document open in the VS editor is expected to be a VsDocumentWhidbey. Any
                    // other type is treated as an error and throws, rather than being skipped with
                    // null.
                    VsDocumentWhidbey documentWhidbey = orCreateDocument as VsDocumentWhidbey;
                    if (documentWhidbey == null)
                      throw new InvalidOperationException("The document is opened in a VS Text Editor, but is not a VS Document.");
                    // The frame wrapper is created, attached to the view's root parent, and its
                    // lifetime linked to the text control, all before the parameters object is
                    // built around it.
                    WindowFrame frame = vsWindowFrameManager.CreateFromVsWindowFrame(windowFrame);
                    VsAttachTextControlsToTextViews.AttachWindowFrameToTextViewRootParent(frame, view, vsEditorAdaptersFactoryService, hookman);
                    VsTextControlCommon.AttachWindowFrameLifetimeToTextControl(frame);
                    createVsTextControlDevTenParams = new CreateVsTextControlDevTenParams(documentWhidbey, view, frame, solution);
                  }
                }
              }
            }
          }
        }
      }
      return createVsTextControlDevTenParams;
    }

    /// <summary>
    /// Accepts either an IWpfTextView or an IVsTextView, which is converted through the adapters
    /// service; anything else throws ArgumentOutOfRangeException. The method is unsafe only because
    /// the window handle is passed on as a raw pointer.
    /// </summary>
    private static unsafe void AttachWindowFrameToTextViewRootParent([NotNull] WindowFrame frame, [NotNull] object textview, [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService, [NotNull] WindowsMessageHookManager hookman)
    {
      if (frame == null)
        throw new ArgumentNullException("frame");
      if (textview == null)
        throw new ArgumentNullException("textview");
      if (vsEditorAdaptersFactoryService == null)
        throw new ArgumentNullException("vsEditorAdaptersFactoryService");
      if (hookman == null)
        throw new ArgumentNullException("hookman");
      IWpfTextView wpfTextView = textview as IWpfTextView ?? (textview is IVsTextView ? ((IVsTextView) textview).GetITextView(vsEditorAdaptersFactoryService) : null);
      if (wpfTextView == null)
        throw new ArgumentOutOfRangeException("textview", textview.GetType(), "DevTen text view object expected.");
      FrameworkElement visualElement = wpfTextView.VisualElement;
      if (visualElement == null)
        throw new InvalidOperationException("The text view does not have a UI element.");
      // The live property follows whichever HwndSource currently hosts the visual element, and is
      // scoped to the frame's Disposables.
      IProperty<HwndSource> hwndSourceLive = HwndSourceEx.GetHwndSourceLive(frame.Disposables, visualElement);
      // Each time a non-null HwndSource appears, the frame attaches to its root parent for that
      // value's lifetime. If the element moves to another HwndSource, the old attachment ends and
      // a new one starts.
      hwndSourceLive.ForEachValue_NotNull<HwndSource>(frame.Disposables, (Action<Lifetime, HwndSource>) ((lhwnds, hwnds) => frame.AttachToRootParentLive(lhwnds, (void*) hwnds.Handle, hookman)));
    }

    /// <summary>
    /// Adapter that adds a WinForms-facing ContentControl to an existing text control. Every other
    /// member forwards to the nested control, so state and events live there.
    /// </summary>
    public class WpfTextViewHostTextControl : IWinFormTextControl, ITextControl, IDisposable, IUserDataHolder, IChangeProvider
    {
      private readonly IWpfTextViewHost myHost;
      private readonly ITextControl myNestedTextControl;
      /// <summary>
      /// Created on first ContentControl access and then reused; it stays null until that first
      /// access.
      /// </summary>
      private JetElementHost myWrapper;

      public WpfTextViewHostTextControl([NotNull] IWpfTextViewHost host, [NotNull] ITextControl nestedTextControl)
      {
        if (host == null)
          throw new ArgumentNullException("host");
        if (nestedTextControl == null)
          throw new ArgumentNullException("nestedTextControl");
        this.myHost = host;
        this.myNestedTextControl = nestedTextControl;
      }

      public event EventHandler<EventArgs<ITextControl>> BeforeDispose
      {
        add
        {
          this.myNestedTextControl.BeforeDispose += value;
        }
        remove
        {
          this.myNestedTextControl.BeforeDispose -= value;
        }
      }

      public ITextControlCaret Caret
      {
        get
        {
          return this.myNestedTextControl.Caret;
        }
      }

      public ITextControlCoords Coords
      {
        get
        {
          return this.myNestedTextControl.Coords;
        }
      }

      /// <summary>
      /// Disposing forwards only to the nested control, reached through an explicit IDisposable
      /// cast.
      /// </summary>
      public void Dispose()
      {
        ((IDisposable) this.myNestedTextControl).Dispose();
      }

      public void EmulateEnter()
      {
        this.myNestedTextControl.EmulateEnter();
      }

      public void EmulateTyping(char c)
      {
        this.myNestedTextControl.EmulateTyping(c);
      }

      public object Execute(IChangeMap changeMap)
      {
        return ((IChangeProvider) this.myNestedTextControl).Execute(changeMap);
      }

      public void FillVirtualSpaceUntilCaret()
      {
        this.myNestedTextControl.FillVirtualSpaceUntilCaret();
      }

      public T GetData<T>(Key<T> key) where T : class
      {
        return ((IUserDataHolder) this.myNestedTextControl).GetData<T>(key);
      }

      public IEnumerable<KeyValuePair<object, object>> EnumerateData()
      {
        return ((IUserDataHolder) this.myNestedTextControl).EnumerateData();
      }

      public Lifetime Lifetime
      {
        get
        {
          return this.myNestedTextControl.Lifetime;
        }
      }

      public IDocument Document
      {
        get
        {
          return this.myNestedTextControl.Document;
        }
      }

      public ErrorStripeIndicatorState ErrorStripeIndicatorState
      {
        get
        {
          return this.myNestedTextControl.ErrorStripeIndicatorState;
        }
        set
        {
          this.myNestedTextControl.ErrorStripeIndicatorState = value;
        }
      }

      public IDisposable GetUpdateCookie(string description)
      {
        return this.myNestedTextControl.GetUpdateCookie(description);
      }

      public bool IsDisposed
      {
        get
        {
          return this.myNestedTextControl.IsDisposed;
        }
      }

      public TextControlScheme Scheme
      {
        get
        {
          return this.myNestedTextControl.Scheme;
        }
        set
        {
          this.myNestedTextControl.Scheme = value;
        }
      }

      public bool IsPositionInTextView(ITextControlPos position)
      {
        return this.myNestedTextControl.IsPositionInTextView(position);
      }

      public ITextControlScrolling Scrolling
      {
        get
        {
          return this.myNestedTextControl.Scrolling;
        }
      }

      public ITextControlSelection Selection
      {
        get
        {
          return this.myNestedTextControl.Selection;
        }
      }

      public ITextControlWindow Window
      {
        get
        {
          return this.myNestedTextControl.Window;
        }
      }

      Control IWinFormTextControl.ContentControl
      {
        get
        {
          // The first call wraps the view host's WPF control in a JetElementHost; later calls
          // return that same cached host.
          return this.myWrapper ?? (this.myWrapper = new JetElementHost((UIElement) this.myHost.HostControl));
        }
      }

      public void PutData<T>(Key<T> key, T val) where T : class
      {
        ((IUserDataHolder) this.myNestedTextControl).PutData<T>(key, val);
      }
    }
  }
}
