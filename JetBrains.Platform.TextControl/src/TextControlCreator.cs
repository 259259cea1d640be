/*
 * Builds a text control from a parameter object, picking the implementation by the parameter's
 * type, and registers it in RunningTextControls. WinForms parameters, or the exact base
 * CreateTextControlParams<ITextControl>, yield a TextControlImpl built by the component container
 * from document, frame, graphics provider, scheme and optional syntax highlighting; edit-box
 * parameters yield an EditBoxTextControl; any other type throws. Each control gets its own
 * lifetime nested under the creator's, ended when the control's lifetime ends.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Extension;
using JetBrains.TextControl.EditBoxTextControl;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  [ShellComponent]
  public class TextControlCreator
  {
    [NotNull]
    protected readonly Lifetime myLifetime;
    [NotNull]
    protected readonly IComponentContainer myComponentContainer;
    [NotNull]
    protected readonly IShellLocks myInvocator;
    [NotNull]
    protected readonly StandaloneTextControlSwitchingGraphicsProvider mySwitchingGraphicsProvider;
    [NotNull]
    protected readonly DefaultTextControlSchemeManager myDefaultTextControlSchemeManager;
    [NotNull]
    protected readonly RunningTextControls myRunningTextControls;

    public TextControlCreator(Lifetime lifetime, IComponentContainer componentContainer, StandaloneTextControlSwitchingGraphicsProvider switchingGraphicsProvider, IShellLocks invocator, DefaultTextControlSchemeManager defaultTextControlSchemeManager, RunningTextControls runningTextControls)
    {
      myLifetime = lifetime;
      myComponentContainer = componentContainer;
      myInvocator = invocator;
      mySwitchingGraphicsProvider = switchingGraphicsProvider;
      myDefaultTextControlSchemeManager = defaultTextControlSchemeManager;
      myRunningTextControls = runningTextControls;
    }

    [NotNull]
    public virtual IWinFormTextControl CreateShellTextControl([NotNull] IDocument document, [NotNull] WindowFrame frame)
    {
      if (document == null) throw new System.ArgumentNullException("document");
      if (frame == null) throw new System.ArgumentNullException("frame");
      // Shell controls always use the default scheme manager's current scheme.
      return CreateTextControl(
        new CreateWinFormsTextControlParams(document, frame, myDefaultTextControlSchemeManager.GetScheme()));
    }

    [NotNull]
    public virtual TTextControl CreateTextControl<TTextControl>([NotNull] CreateTextControlParams<TTextControl> param)
      where TTextControl : ITextControl
    {
      if (param == null) throw new System.ArgumentNullException("param");
      myInvocator.LogAssertGuarded();

      var document = param.Document;
      var frame = param.Frame;
      var windowsFormsParams = param as CreateWinFormsTextControlParams;
      var editBoxParams = param as CreateEditBoxTextControlParams;
      ITextControl textControl;
      // An exact type check: a subclass of the base parameters that is neither WinForms nor edit
      // box falls through to the exception below.
      if (windowsFormsParams != null || param.GetType() == typeof(CreateTextControlParams<ITextControl>))
      {
        var standaloneParams = new List<object>();
        standaloneParams.Add(document);
        standaloneParams.Add(frame);
        // A provider given in WinForms parameters wins; otherwise a new one comes from the
        // switching provider.
        standaloneParams.Add(windowsFormsParams != null && windowsFormsParams.GraphicsProvider != null ? windowsFormsParams.GraphicsProvider : mySwitchingGraphicsProvider.CreateGraphicsProvider());
        // Base parameters have no scheme, so the simple text-control scheme is used.
        standaloneParams.Add(windowsFormsParams != null ? windowsFormsParams.Scheme : TextControlScheme.SIMPLE_TEXT_CONTROL);
        // Added only when present, so the container receives four or five arguments.
        if (windowsFormsParams != null && windowsFormsParams.SyntaxHighlighting != null)
          standaloneParams.Add(windowsFormsParams.SyntaxHighlighting);

        // Nested under the creator's lifetime so the control also ends when the creator does.
        var lifetimeDef = Lifetimes.Define(myLifetime, "StandaloneTextControl");
        textControl = FactoryComponentContainer.CreateInstance<TextControlImpl>(
          lifetimeDef.Lifetime, myComponentContainer, standaloneParams.ToArray());
        // Ends the nested lifetime together with the control's own lifetime.
        textControl.Lifetime.AddAction(lifetimeDef.Terminate);
      }
      else if (editBoxParams != null)
      {
        var lifetimeDef = Lifetimes.Define(myLifetime, "EditboxTextControl");
        textControl = FactoryComponentContainer.CreateInstance<EditBoxTextControl.EditBoxTextControl>(
          lifetimeDef.Lifetime, myComponentContainer, document, frame);
        textControl.Lifetime.AddAction(lifetimeDef.Terminate);
      }
      else
      {
        // {0} is the parameter type and {1} the requested control type.
        var message =
          string.Format(
            "Could not create the text control. There is no text control implementation of type {1} available for {0}.",
            param.GetType().QuoteIfNeeded(), typeof (TTextControl).QuoteIfNeeded());
        var exception = new System.InvalidOperationException(message);
        throw exception;
      }
      // Registration rejects disposed controls and, per RunningTextControls, disposes the control
      // when it is later removed.
      myRunningTextControls.TextControls.Add(textControl);
      // Throws InvalidCastException if the built control is not of the requested type.
      return (TTextControl)textControl;
    }
  }
}
