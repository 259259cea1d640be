/*
 * Creates text controls for editor text views, both for views opened later and for views that
 * already exist. The constructor subscribes to the document manager's new-text-view event, then
 * scans the running document table for views that are already open. Both paths go through
 * OnNewTextViewCreateTextControl. It resolves the view's window frame and skips the view if it has
 * no frame, already has a control, is a code definition view, or has no known document. Otherwise
 * it creates the control and, each time the view's window handle changes, attaches the frame to
 * the view's root parent window.
 */
namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  using System;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.DataFlow;
  using JetBrains.ProjectModel;
  using JetBrains.Threading;
  using JetBrains.UI.Application;
  using JetBrains.UI.Interop;
  using JetBrains.UI.WindowManagement;
  using JetBrains.Util;
  using JetBrains.VsIntegration.DocumentModel;
  using JetBrains.VsIntegration.DocumentModel.Whidbey;
  using JetBrains.VsIntegration.Interop;
  using JetBrains.VsIntegration.Interop.Shim.Shell;
  using JetBrains.VsIntegration.Interop.Shim.TextManager;
  using JetBrains.VsIntegration.TextControl;
  using JetBrains.VsIntegration.Whidbey.DocumentModel;
  using JetBrains.VsIntegration.Whidbey.Interop;
  using JetBrains.VsIntegration.WindowManagement;
  using Microsoft.VisualStudio.Shell.Interop;
  using Microsoft.VisualStudio.TextManager.Interop;
  using VsShell = JetBrains.VsIntegration.Interop.Declarations.VsShell;
  using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
  using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;
  using IVsRunningDocumentTable = JetBrains.VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable;
  using IVsTextBufferEx = JetBrains.VsIntegration.Whidbey.DocumentModel.IVsTextBufferEx;

  /// <summary>
  /// Monitors the creation of text views and creates a <see cref="VsTextControlWhidbey"/> for the text views that are not code def views.
  /// </summary>
  [SolutionComponent]
  public class VsTextControlCreationMonitorWhidbey
  {
    #region constructors

    /// <summary>
    /// The subscription at 52 is made before the scan at 53. Views created while or after the scan
    /// runs are therefore still reported through the event.
    /// </summary>
    public
      VsTextControlCreationMonitorWhidbey(
      Lifetime lifetime,
      VsDocumentManagerWhidbey docman,
      VsWindowFrameManager windowman,
      IVsCodeDefView vsCodeDefView,
      VsTextControlCreatorWhidbey vsTextControlCreator,
      WindowsMessageHookManager hookman,
      IVsRunningDocumentTable rdt,
      MapVsCookieToProjectFile myMapVsCookieToProjectFile,
      IThreading threading,
      IVsTextManager vsTextManager)
    {
      // The event argument carries the view, the buffer data and the frame as A, B and C. The
      // handler's result is written back to args.Out: true only when a new text control was
      // created.
      docman.OnNewTextViewCreateTextControl.Advise(lifetime, args => { args.Out = OnNewTextViewCreateTextControl(args.In.A, args.In.B, args.In.C, vsCodeDefView, docman, windowman, vsTextControlCreator, hookman); });
      Init_CreateTextControlsOnAlreadyExistingTextViews(docman, windowman, vsCodeDefView, vsTextControlCreator, hookman, rdt, myMapVsCookieToProjectFile, threading, vsTextManager);
    }

    #endregion

    #region private static functions

    private static void Init_CreateTextControlsOnAlreadyExistingTextViews(
      VsDocumentManagerWhidbey docman,
      VsWindowFrameManager windowman,
      IVsCodeDefView vsCodeDefView,
      VsTextControlCreatorWhidbey vsTextControlCreator,
      WindowsMessageHookManager hookman,
      IVsRunningDocumentTable rdt,
      MapVsCookieToProjectFile myMapVsCookieToProjectFile,
      IThreading threading,
      IVsTextManager vsTextManager)
    {
      // Takes every running document, keeps only the cookies that map to text buffer data, and
      // copies the result into a list before any control is created.
      var existingVsTextBufferDatas =
        rdt.GetRunningDocumentsEnum().SelectNotNull(myMapVsCookieToProjectFile.TryGetTextBufferDataByDocCookie).ToList();
      // Expands each buffer into one pair per text view showing it. A buffer open in two views
      // therefore yields two pairs, and each pair gets its own control.
      var alreadyOpenedTextViews =
        existingVsTextBufferDatas
        .SelectMany(
          bufdata =>
          IVsTextBufferEx.GetTextViews(bufdata.TextBuffer, threading, vsTextManager)
          .Select(vsTextView => new { bufdata, vsTextView }))
          .ToList();
      foreach (var pair in alreadyOpenedTextViews)
      {
        // No frame is known here, so a null frame is passed. The handler then has to find the
        // frame through the view itself. The boolean result is not used.
        OnNewTextViewCreateTextControl(
          pair.vsTextView,
          pair.bufdata,
          IVsWindowFrame.Null,
          vsCodeDefView,
          docman,
          windowman,
          vsTextControlCreator,
          hookman);
      }
    }

    [Guard(Rgc.Invalidated)]
    private static bool OnNewTextViewCreateTextControl(
      IVsTextView textView,
      [NotNull] VsTextBufferData vsTextBufferData,
      IVsWindowFrame vsWindowFrame,
      IVsCodeDefView vsCodeDefView,
      VsDocumentManagerWhidbey vsDocumentManagerWhidbey,
      VsWindowFrameManager vsWindowFrameManager,
      VsTextControlCreatorWhidbey vsTextControlCreator,
      WindowsMessageHookManager hookman)
    {
      // The view must be non-null. The buffer data is also checked explicitly, even though it is
      // annotated NotNull.
      textView.AssertNotNull();
      if (vsTextBufferData == null)
        throw new ArgumentNullException("vsTextBufferData");
      if (vsWindowFrame.IsNull)
      {
        // it can be something that does not implement IVsWindowFrame
        // let's first get the view of window frame it belongs to

        var vsFindTarget = textView.RawNotNull as IVsFindTarget;
        if (vsFindTarget != null)
        {
          object val;
          vsFindTarget.GetProperty(5u, out val);
          vsWindowFrame.Raw = val as Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame;
        }
      }

      if (vsWindowFrame.IsNull)
        return false;

      // A view that already has a text control is skipped. This stops a second control from being
      // created for the same view.
      var textControl = vsTextControlCreator.TryGetTextControlByVsTextView(textView);
      if (textControl != null)
        return false;

      // output starts at 0. If the check does not set it to 1, including when the wrapped call
      // fails, the view is treated as an ordinary editor view and processing continues.
      var output = 0;
      Logger.Catch(() => HResultsEx.AssertSucceeded(vsCodeDefView.IsCodeDefView(textView.RawNotNull, out output), "Could not check if the text view is a code def view."));
      if (output == 1)
        return false;

      // Only buffers the document manager already tracks as documents get a control. Any other
      // buffer returns false.
      var vsDocument = vsDocumentManagerWhidbey.TryGetVsDocumentByVsTextBuffer(vsTextBufferData.TextBuffer);
      if (vsDocument == null)
        return false;

      var frame = vsWindowFrameManager.CreateFromVsWindowFrame(vsWindowFrame);
      var control =
        vsTextControlCreator.CreateTextControl(
          new CreateVsTextControlWhidbeyParams(vsDocument, textView, frame));

      ((VsTextControlWindowWhidbey)control.Window).TextViewHwnd.Change.Advise_RaisingFront(
        frame.Disposables, () => AttachWindowFrameToTextViewRootParent(frame.Disposables, frame, textView, hookman));

      // Runs after the handle-change subscription. Both are tied to the frame's disposables, so
      // they end when the frame does.
      VsTextControlCommon.AttachWindowFrameLifetimeToTextControl(frame);

      return true;
    }

    /// <summary>
    /// Attaches the window frame live to the root parent window.
    /// </summary>
    /// <param name="lifetime">The lifetime.</param>
    /// <param name="frame">The window frame to attach.</param>
    /// <param name="textview">The Whidbey text view.</param>
    /// <param name="hookman">The hook man.</param>
    private static unsafe void AttachWindowFrameToTextViewRootParent(Lifetime lifetime, [NotNull] WindowFrame frame, [NotNull] object textview, WindowsMessageHookManager hookman)
    {
      // Called again on every handle change of the view. Each call re-reads the current window
      // handle instead of using a stored one.
      if (frame == null)
        throw new ArgumentNullException("frame");
      if (textview == null)
        throw new ArgumentNullException("textview");

      // Only the shim IVsTextView type is accepted. Any other type is rejected, and the error
      // message includes the actual type.
      if (!(textview is IVsTextView))
        throw new ArgumentOutOfRangeException("textview", textview.GetType(), "Whidbey text view object expected.");
      var vstextview = (IVsTextView) textview;
      IntPtr rawHandle = vstextview.GetWindowHandle();
      var wnd = (void*) rawHandle;
      // A zero handle is skipped, because the attach needs a live window; the handle change fires again later.
      if (wnd == null)
        return;

      // Attaches the frame to the live root parent of the view's window, using the frame's
      // disposables as the lifetime.
      WindowFrameEx.AttachToRootParentLive(frame, lifetime, wnd, hookman);
    }

    #endregion
  }
}
