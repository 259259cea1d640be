/*
 * While the command processor reports a non-null batch change name, every visible text control
 * holds an update cookie labelled with that name.
 */
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.TextControl.Impl;
using JetBrains.VsIntegration.TextControl;

namespace JetBrains.VsIntegration.TextControl
{
  [ShellComponent]
  internal sealed class VsTextControlUpdateCookieOnBatchChange
  {
    public VsTextControlUpdateCookieOnBatchChange(Lifetime lifetime, ICommandProcessor commandProcessor, TextControlProperties textControlProperties)
    {
      // Each cookie is added to the per-control lifetime, which ends with the batch or with the
      // control's visibility.
      commandProcessor.CurrentBatchChangeName.ForEachValue_NotNull(lifetime, (lifetimeCommandName, commandname) => textControlProperties.VisibleTextControls.ForEachItem(lifetimeCommandName, (ltc, tc) => ltc.Add(tc.GetUpdateCookie(commandname))));
    }
  }
}
