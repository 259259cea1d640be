/*
 * A control validator whose severity comes from the control's current text, judged by a
 * caller-supplied predicate. The message is fixed at construction; each Update only recomputes the
 * severity.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls.Validation
{
  public class TextValidator : ControlValidator
  {
    protected readonly Func<string, bool> myChecker;
    protected readonly ValidatorSeverity myDefaultSeverity;

    public TextValidator(
      [NotNull] Control control, ValidatorSeverity severity, [NotNull] RichText message,
      [NotNull] Func<string, bool> funcIsValid, WindowsMessageHookManager windowsMessageHookManager)
      : base(control, windowsMessageHookManager)
    {
      if (control == null)
      {
        throw new ArgumentNullException("control");
      }
      if (message == null)
      {
        throw new ArgumentNullException("message");
      }
      if (funcIsValid == null)
      {
        throw new ArgumentNullException("funcIsValid");
      }
      myDefaultSeverity = severity;
      myChecker = funcIsValid;
      Message = message;
    }

    public override void Update()
    {
      // A disabled control always passes, and the checker isn't even called for it. Example: an
      // enabled control whose text the checker rejects gets the default severity, say Warning;
      // every other case gets None.
      Severity = !Control.Enabled || myChecker(Control.Text) ? ValidatorSeverity.None : myDefaultSeverity;
    }
  }
}
