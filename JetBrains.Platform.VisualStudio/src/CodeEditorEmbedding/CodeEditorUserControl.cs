/*
 * Hosts a Visual Studio code editor inside a WinForms user control by handing its work to a
 * CodeEditorNativeWindow that Init creates. Init must run before VsTextView, CodeWindow,
 * PreProcessMessage, QueryStatus or Exec is used, because those dereference the native window
 * without a null check. The focus and resize handlers do check for null. The control owns a
 * lifetime that scopes the native window and its message subscription, and Dispose ends it.
 */
using System;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.UI.CommonControls;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio.OLE.Interop;
using IVsCodeWindow = Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow;

namespace JetBrains.VsIntegration.CodeEditorEmbedding
{
	public class CodeEditorUserControl : SafeUserControl, IOleCommandTarget
	{
		/// <summary>
		/// The HRESULT that QueryStatus returns for commands this control does not handle.
		/// </summary>
		private const int OLECMDERR_E_NOTSUPPORTED = unchecked((int)0x80040100);

		public CodeEditorUserControl()
		{
		}

		private CodeEditorNativeWindow myCodeEditorNativeWindow;
		private IVsTextBuffer myVsTextLines;

		public IVsTextView VsTextView
		{
			get { return myCodeEditorNativeWindow.GetTextView(); }
		}


		public override bool PreProcessMessage(ref Message msg)
		{
			return myCodeEditorNativeWindow.PreFilterMessage(ref msg);
		}

		public IVsCodeWindow CodeWindow
		{
			get { return myCodeEditorNativeWindow.CodeWindow; }
		}

		/// <summary>
		/// Defined under the eternal lifetime and ended only in Dispose.
		/// </summary>
		private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myLifetime =
		(ObsoleteLifetimeAndDefinitionAtTheSameTime) EternalLifetime.Instance.Define();

		public void Init(RawVsServiceProvider serviceProvider, IVsTextBuffer textLines, VsActionManager vsActionManager)
		{
			myVsTextLines = textLines;
			myCodeEditorNativeWindow = new CodeEditorNativeWindow(myLifetime);
			// Before each message is prefiltered, clears the action manager's LastActionToExecute.
			// The subscription lasts as long as myLifetime.
			myCodeEditorNativeWindow.BeforePreFilterMessage.Advise(myLifetime, ()=>vsActionManager.LastActionToExecute=null);
			myCodeEditorNativeWindow.Init(serviceProvider, this, textLines);
			// Sets the starting editor area; OnSizeChanged keeps it in sync afterwards.
			myCodeEditorNativeWindow.Area = base.ClientRectangle;
		}

		protected override void Dispose(bool disposing)
		{
			// The try/finally makes base disposal run even if ending the lifetime throws.
			try
			{
				myLifetime.Terminate();
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// Returning true for every key sends navigation keys such as Tab and the arrows to the
		/// control instead of to dialog handling.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			return true;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			if (myCodeEditorNativeWindow != null)
			{
				myCodeEditorNativeWindow.Focus();
			}
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			if (myCodeEditorNativeWindow != null)
			{
				myCodeEditorNativeWindow.Area = base.ClientRectangle;
			}
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			// Every command is reported unsupported unless focus is inside this control. Exec has
			// no such check.
			if (!base.ContainsFocus)
			{
				return OLECMDERR_E_NOTSUPPORTED;
			}
			return myCodeEditorNativeWindow.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			return myCodeEditorNativeWindow.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}
	}
}
