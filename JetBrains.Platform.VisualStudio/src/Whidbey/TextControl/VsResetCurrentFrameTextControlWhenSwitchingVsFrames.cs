using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.WindowManagement;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsMonitorSelection = JetBrains.VsIntegration.Interop.Shim.Shell.IVsMonitorSelection;
using IVsWindowFrame = JetBrains.VsIntegration.Interop.Shim.Shell.IVsWindowFrame;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  [ShellComponent]
  internal sealed class VsResetCurrentFrameTextControlWhenSwitchingVsFrames
  {
    public VsResetCurrentFrameTextControlWhenSwitchingVsFrames(Lifetime lifetime,
                                                VsSelection vsSelection,
                                                TextControlProperties textControlProperties,
                                                IVsMonitorSelection vsMonitorSelection,
                                                IThreading threading)
    {
      // Observations shows that it's required to do things asynchronously on this very moment, not when the selection has advised yet. 
      // Because the topmost VS frame before switching has invalid selection until it doesn't commit something to the text buffer (that's odd).
      InitResetCurrentFrameTextControl(lifetime, vsSelection, textControlProperties, vsMonitorSelection, threading);
    }

  	/// <summary>
  	/// Can return a shim wrapping null; callers must check before use.
  	/// </summary>
  	[CanBeNull]
  	static JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView GetVsActiveTextView(IVsTextManager2 vsTextManager2)
  	{
  		Microsoft.VisualStudio.TextManager.Interop.IVsTextView vsTextView;

  		// Sometimes I got Null although VS appeared to have an active text view.
  		// It might only matter when moving between 'ITextControl's from different languages, i.e. languages that can lead to different ITextControl implementations
  		// (C# (TextBuffer) and CssDocumentBuffer (CSS)).

      vsTextManager2.GetActiveView2(1, null, 1u, out vsTextView);
  		if (vsTextView == null)
  			vsTextManager2.GetActiveView2(0, null, 1u, out vsTextView);
  		if (vsTextView == null)
  			vsTextManager2.GetActiveView2(0, null, 0u, out vsTextView);

      return new JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView(vsTextView);
  	}

    void InitResetCurrentFrameTextControl(Lifetime lifetime, VsSelection vsSelection, TextControlProperties textControlProperties, IVsMonitorSelection vsMonitorSelection, IThreading threading)
    {
      // All reset triggers funnel into one signal so the check below runs in a single place.
      var sigReset = new SimpleSignal("ResetCurrentFrameTextControl");
      // Tying the signal to the lifetime stops it firing after the component is gone.
      lifetime.Add(sigReset);
      if (TextControlManager.OptionTrace)
        sigReset.LogFirings(lifetime, this);
      
      vsSelection.ElementValueChanged.Advise(lifetime, args =>
      { 
        // Queued rather than run inline: at the moment of the frame switch the previous frame's
        // selection is not yet valid.
        if (args.ElementId == VSSELELEMID.SEID_WindowFrame) threading.Queue("OnElementValueChanged", sigReset.Fire);
      });

      // recheck currently selected VS Text View upon changing ITextControl (not very nice to listen on that one!)
      textControlProperties.FocusedTextControl.Change.FlowInto(lifetime, sigReset);

      sigReset.Advise(lifetime, 
        () =>
        {
          // While some text control has focus, the current frame control is left alone.
          if (textControlProperties.FocusedTextControl.Value != null) return;
    		  var sel = vsMonitorSelection.GetSelectedWindowFrame();
          if (!sel.IsNull && textControlProperties.CurrentFrameTextControl.Value != null)
          {
            var prcLast = sel;
            var prc = textControlProperties.CurrentFrameTextControl.Value.Window.Frame.Bag.TryGet<IVsWindowFrame>(VsWindowFrameManager.VsWindowFrameKey);
            // Keeps the current frame control only when its own window frame is the one now
            // selected.
            if (!prc.IsNull && prc == prcLast) return;
          }          
          // Reached when no frame is selected, no control is current, or the frames differ.
          textControlProperties.CurrentFrameTextControl.SetValue(null);
        });
    }  
  }
}
