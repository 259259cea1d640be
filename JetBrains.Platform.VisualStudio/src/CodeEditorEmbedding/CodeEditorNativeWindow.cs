/*
 * Embeds a Visual Studio code editor, bound to a given text buffer, inside a WinForms parent
 * control. Init sets the service provider, then creates the code window through the local
 * registry. It initializes the window, attaches the buffer, sites it and creates its pane window.
 * Init then subclasses the primary text view's window and shows the editor. While hosted,
 * keystrokes go through PreFilterMessage to the shell's key-binding translation, and command
 * queries and executions go to the code window's own command target. Init must run before Area,
 * Focus or any command call does anything useful.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using static JetBrains.Interop.WinApi.User32Dll;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Constants = Microsoft.VisualStudio.VSConstants;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using MSG = Microsoft.VisualStudio.OLE.Interop.MSG;

namespace JetBrains.VsIntegration.CodeEditorEmbedding
{
  internal class CodeEditorNativeWindow : NativeWindow, System.Windows.Forms.IMessageFilter, IOleCommandTarget
  {
    private readonly Lifetime myLifetime;

    /// <summary>
    /// Assigned only by Init; both lifetime actions registered in Init use it.
    /// </summary>
    private IVsCodeWindow myCodeWindow;
    /// <summary>
    /// Window handle of the primary text view; this NativeWindow is attached to it, unlike
    /// myEditorHwnd, which is the outer pane window.
    /// </summary>
    private IntPtr myCommandHwnd;
    private IOleCommandTarget myCommandTarget;
    private IntPtr myEditorHwnd;
    private RawVsServiceProvider myServiceProvider;

    /// <summary>
    /// Fired at the start of every PreFilterMessage call, before the keystroke is translated.
    /// </summary>
    public readonly ISimpleSignal BeforePreFilterMessage;

    public CodeEditorNativeWindow([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      myLifetime = lifetime;
      BeforePreFilterMessage = new SimpleSignal(lifetime, "BeforePreFilterMessage");
    }

    public Rectangle Area
    {
      set
      {
        // Before Init creates the pane window the handle is zero, so setting Area earlier has no
        // effect.
        if (myEditorHwnd != IntPtr.Zero)
        {
          // SWP_NOZORDER keeps the current stacking order, so the zero insert-after handle is
          // ignored and only position and size change.
          Win32Declarations.SetWindowPos(myEditorHwnd, IntPtr.Zero, value.X, value.Y, value.Width, value.Height, SetWindowPosFlags.SWP_NOZORDER);
        }
      }
    }

    public IVsCodeWindow CodeWindow
    {
      get { return myCodeWindow; }
    }

    private void CreateCodeWindow(IntPtr parentHandle, out IVsCodeWindow codeWindow, IVsTextBuffer textBuffer)
    {
      // The local registry is fetched from myServiceProvider, so Init must store the provider
      // before this runs.
      var localRegistry = QueryService<ILocalRegistry>(typeof(SLocalRegistry));
      Guid clsid = typeof(VsCodeWindowClass).GUID;
      codeWindow = (IVsCodeWindow)CreateObject(localRegistry, clsid, typeof(IVsCodeWindow).GUID);
      var createView = new INITVIEW[1];
      createView[0].fSelectionMargin = 0;
      createView[0].IndentStyle = vsIndentStyle.vsIndentStyleSmart;
      createView[0].fWidgetMargin = 0;
      createView[0].fVirtualSpace = 0;
      createView[0].fDragDropMove = 1;
      createView[0].fVisibleWhitespace = 0;
      var codeWindowEx = (IVsCodeWindowEx)codeWindow;
      var hr = codeWindowEx.Initialize(3, VSUSERCONTEXTATTRIBUTEUSAGE.VSUC_Usage_Filter, null, null, 0x3C03, createView);
      // Each step below turns any HRESULT other than S_OK into an exception, which stops creation
      // partway.
      if (hr != Constants.S_OK)
      {
        Marshal.ThrowExceptionForHR(hr);
      }
      hr = codeWindow.SetBuffer((IVsTextLines)textBuffer.RawNotNull);
      if (hr != Constants.S_OK)
      {
        Marshal.ThrowExceptionForHR(hr);
      }
      var windowPane = (IVsWindowPane)codeWindow;
      hr = windowPane.SetSite(myServiceProvider.Value);
      if (hr != Constants.S_OK)
      {
        Marshal.ThrowExceptionForHR(hr);
      }
      // The 10,10,50,50 rectangle is only an initial placement; the Area setter resizes the pane
      // later.
      hr = windowPane.CreatePaneWindow(parentHandle, 10, 10, 50, 50, out myEditorHwnd);
      if (hr != Constants.S_OK)
      {
        Marshal.ThrowExceptionForHR(hr);
      }
    }

    /// <summary>
    /// Creates an in-process COM object by class id and wraps it in a runtime callable wrapper. The
    /// raw pointer is released in the finally block because the wrapper holds its own reference.
    /// The object is sited on the service provider if it supports IObjectWithSite.
    /// </summary>
    private object CreateObject(ILocalRegistry localRegistry, Guid clsid, Guid iid)
    {
      IntPtr ppUnknown;
      var hr = localRegistry.CreateInstance(clsid, null, ref iid, (uint) CLSCTX.CLSCTX_INPROC_SERVER, out ppUnknown);
      if (hr != Constants.S_OK)
      {
        Marshal.ThrowExceptionForHR(hr);
      }

      object obj;
      try
      {
        obj = Marshal.GetObjectForIUnknown(ppUnknown);
      }
      finally
      {
        if (ppUnknown != IntPtr.Zero) Marshal.Release(ppUnknown);
      }

      var objectWithSite = obj as IObjectWithSite;
      if (objectWithSite != null) objectWithSite.SetSite(myServiceProvider.Value);
      return obj;
    }

    public void Focus()
    {
      Win32Declarations.SetFocus(myEditorHwnd);
    }

    public void Init(RawVsServiceProvider serviceProvider, UserControl parent, IVsTextBuffer textLines)
    {
      myServiceProvider = serviceProvider;

      CreateCodeWindow(parent.Handle, out myCodeWindow, textLines);
      myLifetime.AddAction(() => myCodeWindow = null);
      // Both actions run when the lifetime ends, so the code window is closed and the field is
      // cleared.
      myLifetime.AddAction(() => myCodeWindow.Close());

      // This is null if the code window has no IOleCommandTarget; Exec and QueryStatus forward to
      // it.
      myCommandTarget = myCodeWindow as IOleCommandTarget;

      IVsTextView textView = GetTextView();
      myCommandHwnd = textView.GetWindowHandle();
      // Attaches to the text view's window so its messages reach this NativeWindow.
      AssignHandle(myCommandHwnd);

      User32Dll.Helpers.ShowWindow(myEditorHwnd, ShowWindowCommands.SW_SHOWNORMAL);
    }

    private void AssignHandle(IntPtr handle)
    {
      base.AssignHandle(handle);
    }

    internal IVsTextView GetTextView()
    {
      Microsoft.VisualStudio.TextManager.Interop.IVsTextView textview;
      // Any failed HRESULT from GetPrimaryView is asserted rather than thrown; the raw view is
      // wrapped in the shim type.
      HResultsEx.AssertSucceeded(myCodeWindow.GetPrimaryView(out textview));
      return new IVsTextView(textview);
    }

    /// <summary>
    /// Uses the same pattern as CreateObject: it resolves the service by GUID and wraps the
    /// returned pointer. It then releases the raw reference and casts the wrapper to the requested
    /// interface.
    /// </summary>
    private InterfaceType QueryService<InterfaceType>(Type serviceType) where InterfaceType : class
    {
      Guid serviceGuid = serviceType.GUID;
      Guid intefaceGuid = typeof(InterfaceType).GUID;
      IntPtr ppService;
      var hr = myServiceProvider.Value.QueryService(ref serviceGuid, ref intefaceGuid, out ppService);
      if (hr != Constants.S_OK)
      {
        Marshal.ThrowExceptionForHR(hr);
      }

      InterfaceType obj;
      try
      {
        obj = (InterfaceType) Marshal.GetObjectForIUnknown(ppService);
      }
      finally
      {
        if (ppService != IntPtr.Zero) Marshal.Release(ppService);
      }

      return obj;
    }

    /// <summary>
    /// Only detaches from the text view window instead of destroying it; the window is closed with
    /// the code window when the lifetime ends.
    /// </summary>
    public override void DestroyHandle()
    {
      ReleaseHandle();
    }

    #region Dispatcher implementation

    #region IMessageFilter Members

    /// <summary>
    /// The key filter service is looked up again on every message. The first translation passes
    /// NoFireCommand and only reports whether the keystroke maps to a command. The second call
    /// actually runs the command. True, which tells WinForms to drop the message, is returned only
    /// when the first call returned S_OK and reported the command as handled.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
      var keyFilter = QueryService<IVsFilterKeys2>(typeof(SVsFilterKeys));

      var msgs = new[]
        {
          new MSG
            {
              hwnd = m.HWnd,
              lParam = m.LParam,
              wParam = m.WParam,
              message = (uint) m.Msg
            }
        };

      BeforePreFilterMessage.Fire();

      Guid command;
      uint cmdID;
      int cmdHandled;
      int startsMultiKeyChord;
      uint control = (uint) (__VSTRANSACCELEXFLAGS.VSTAEXF_UseTextEditorKBScope | __VSTRANSACCELEXFLAGS.VSTAEXF_AllowModalState);
      int tracing = keyFilter.TranslateAcceleratorEx(msgs, control | (uint) __VSTRANSACCELEXFLAGS.VSTAEXF_NoFireCommand,
                                                     0, null, out command, out cmdID, out cmdHandled,
                                                     out startsMultiKeyChord);

      int dummy;
      keyFilter.TranslateAcceleratorEx(msgs, control, 0, null, out command, out cmdID, out dummy, out startsMultiKeyChord);

      if (tracing != Constants.S_OK)
      {
        return false;
      }

      return cmdHandled != 0;
    }

    #endregion

    #region IOleCommandTarget Members

    /// <summary>
    /// Forwards every command to the code window's command target unchanged.
    /// </summary>
    public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
      return myCommandTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
    }

    /// <summary>
    /// Commands are compared by id alone, whatever the command group. If every entry is F1Help,
    /// each is marked supported and invisible, and S_OK is returned without forwarding. For
    /// example, [F1Help] stops here, but [F1Help, Copy] sends the whole array on to the code
    /// window. An empty array also returns S_OK.
    /// </summary>
    public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
      bool pass = true;
      for (int i = 0; i < prgCmds.Length; i++)
      {
        var cmd = (Constants.VSStd97CmdID) prgCmds[i].cmdID;
        if (cmd != Constants.VSStd97CmdID.F1Help)
        {
          pass = false;
          continue;
        }
        prgCmds[i].cmdf = (uint) (OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
      }

      if (pass) return Constants.S_OK;
        
      return myCommandTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
    }

    #endregion

    #endregion
  }
}
