/*
 * Creates text controls over a Visual Studio WPF text view, picking the case by the runtime type
 * of the creation parameters. The parameters either carry an existing view and document, or they
 * carry a document around whose text stream a new code editor control is built. Any other
 * parameters go to the base creator. Each control created here is recorded in a view-to-control
 * map, which is bridged into the running text controls collection for the creator's lifetime. An
 * entry stays only while its control lives, so a view can have at most one such control at a time.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.Util.Lazy;
using JetBrains.VsIntegration.CodeEditorEmbedding;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;
using System.Collections.Generic;

namespace JetBrains.VsIntegration.DevTen.TextControl {
  [ShellComponent]
  internal sealed class VsTextControlCreatorDevTen : VsTextControlCreatorCommon {
    /// <summary>
    /// Keyed by text view, so a second creation for a view that still has a live control is
    /// refused.
    /// </summary>
    private readonly DictionaryEvents<ITextView, VsTextControlDevTen> myMapTextViewToTextControl = new DictionaryEvents<ITextView, VsTextControlDevTen>("MapTextViewToTextControl");
    private readonly JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> myVsEditorAdaptersFactoryService;

    public VsTextControlCreatorDevTen(Lifetime lifetime, IShellLocks shelllocks, RunningTextControls runningTextControls, DefaultTextControlSchemeManager defaultTextControlSchemeManager, StandaloneTextControlSwitchingGraphicsProvider standaloneTextControlSwitchingGraphicsProvider, JetBrains.Util.Lazy.Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService, IComponentContainer componentContainer)
      : base(lifetime, componentContainer, standaloneTextControlSwitchingGraphicsProvider, shelllocks, defaultTextControlSchemeManager, runningTextControls) {
      myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;

      // register all active controls 
      myMapTextViewToTextControl.BridgeInto(
        lifetime, runningTextControls.TextControls, pair => pair.Value).AllowForeignTargetRemovals = true;
    }

    public override TTextControl CreateTextControl<TTextControl>(CreateTextControlParams<TTextControl> param) {
      if (param == null) throw new ArgumentNullException("param");

      IThreadingEx.LogAssertGuarded(myInvocator);

      // Both casts are tried; the DevTen parameters are checked first, so parameters of that type
      // take the first branch even if they also match the code editor type.
      var paramVS = param as CreateVsTextControlDevTenParams;
      var paramVSEditor = param as CreateVsCodeEditorParams;

      IWpfTextView vsTextView;
      VsDocumentWhidbey vsDocument;
      VsCodeEditorControl vsCodeEditorControlForPopup = null;

      if (paramVS != null) {
        vsTextView = paramVS.VsTextView;
        vsDocument = paramVS.Document;
      }
      else if (paramVSEditor != null) {
        vsDocument = paramVSEditor.Document as VsDocumentWhidbey;
        if (vsDocument == null) {
          var tranThis = new InvalidOperationException("The Document supplied for the VS Code Editor window is of an invalid type.");
          throw tranThis;
        }

        // The editor control gets a child lifetime of the creator's, ended through its WinForms
        // lifetime, so the component's lifetime closes with its window.
        var vsCodeEditorControlLife = Lifetimes.Define(myLifetime, "VsCodeEditorControl");
        vsCodeEditorControlForPopup = FactoryComponentContainer.CreateInstance<VsCodeEditorControl>(vsCodeEditorControlLife.Lifetime, myComponentContainer, vsDocument.GetVsTextStream());
        vsCodeEditorControlForPopup.DefineWinFormsLifetime().AddAction(vsCodeEditorControlLife.Terminate);

        // The adapters service is a lazy value and is resolved here, only when a code editor
        // control is actually made.
        vsTextView = vsCodeEditorControlForPopup.VsTextView.GetITextView(myVsEditorAdaptersFactoryService.Value);
      }
      else {
        // not for us
        return base.CreateTextControl(param);
      }

      // The hash code, formatted as eight hex digits, only tags the view in the message.
      if (myMapTextViewToTextControl.ContainsKey(vsTextView))
        throw new InvalidOperationException(string.Format("Could not create the VS text control for the view {0:X8} because there is already a text control created for it.", vsTextView.GetHashCode()));

      // This child lifetime is ended from the control's own lifetime on the next lines, so the two
      // end together.
      var textControlLife = Lifetimes.Define(myLifetime, "TextControl");
      var vsTextControl = FactoryComponentContainer.CreateInstance<VsTextControlDevTen>(textControlLife.Lifetime, myComponentContainer, vsTextView, vsDocument, param.Frame);
      vsTextControl.Lifetime.AddAction(textControlLife.Terminate);

      // map (textView -> textControl) for as long as the text control is living.
      myMapTextViewToTextControl.Add(vsTextControl.Lifetime, new KeyValuePair<ITextView, VsTextControlDevTen>(vsTextView, vsTextControl));

      // For the editor case the editor control is attached to the new text control and returned in
      // its place; the casts go through object because TTextControl is generic, and throw if the
      // caller's type does not fit.
      if (vsCodeEditorControlForPopup != null)
        vsCodeEditorControlForPopup.AttachToTextControl(vsTextControl);
      return vsCodeEditorControlForPopup != null ? (TTextControl)(object)vsCodeEditorControlForPopup : (TTextControl)(object)vsTextControl;
    }
  }
}
