using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.VsIntegration.TextControl;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  /// <summary>
  /// Shell-wide creator that wraps native editor views as text controls; each view has at most one text control at a
  /// time.
  /// </summary>
  [ShellComponent]
  public sealed class VsTextControlCreatorWhidbey : VsTextControlCreatorCommon
  {
    /// <summary>
    /// An entry lives as long as its text control, so a view can be wrapped again after its control dies.
    /// </summary>
    private readonly DictionaryEvents<IVsTextView, VsTextControlWhidbey> myMapTextViewToTextControl = new DictionaryEvents<IVsTextView, VsTextControlWhidbey>("MapTextViewToTextControl");

    public VsTextControlCreatorWhidbey(Lifetime lifetime, IShellLocks shelllocks, RunningTextControls runningTextControls, DefaultTextControlSchemeManager defaultTextControlSchemeManager, StandaloneTextControlSwitchingGraphicsProvider standaloneTextControlSwitchingGraphicsProvider, IComponentContainer componentContainer)
      : base(lifetime, componentContainer, standaloneTextControlSwitchingGraphicsProvider, shelllocks, defaultTextControlSchemeManager, runningTextControls)
    {
      // register all active controls
      myMapTextViewToTextControl.BridgeInto(
        lifetime, runningTextControls.TextControls, pair => pair.Value).AllowForeignTargetRemovals = true;
    }

    /// <summary>
    /// The text control created for the view, or null if it has none.
    /// </summary>
    [CanBeNull]
    public VsTextControlWhidbey TryGetTextControlByVsTextView(IVsTextView textView)
    {
      VsTextControlWhidbey result;
      return myMapTextViewToTextControl.TryGetValue(textView, out result) ? result : null;
    }

    /// <summary>
    /// Handles the native editor view parameters and leaves any other kind to the base creator.
    /// </summary>
    public override TTextControl CreateTextControl<TTextControl>(CreateTextControlParams<TTextControl> param)
    {
      if (param == null) throw new ArgumentNullException("param");

      IThreadingEx.LogAssertGuarded(myInvocator);

      var paramVS = param as CreateVsTextControlWhidbeyParams;
      if (paramVS == null)
        return base.CreateTextControl(param);

      if (myMapTextViewToTextControl.ContainsKey(paramVS.VsTextView))
        throw new InvalidOperationException(string.Format("Could not create the VS text control for the view {0:X8} because there is already a text control created for it.", paramVS.VsTextView.GetHashCode()));

      var textControlLife = Lifetimes.Define(myLifetime, "TextControl");
      var vsTextControl = FactoryComponentContainer.CreateInstance<VsTextControlWhidbey>(textControlLife.Lifetime, myComponentContainer, paramVS.VsTextView, paramVS.Document, param.Frame);
      vsTextControl.Lifetime.AddAction(textControlLife.Terminate);

      // map (textView -> textControl) for as long as the text control is living.
      myMapTextViewToTextControl.Add(vsTextControl.Lifetime, new KeyValuePair<IVsTextView, VsTextControlWhidbey>(paramVS.VsTextView, vsTextControl));

      return (TTextControl) (object) vsTextControl;
    }
  }
}
