/*
 * Variant of the text validator that runs the same severity computation through the shell locks'
 * ExecuteOrQueueReadLock, reusing the checker and default severity the base class exposes as
 * protected fields.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;

namespace JetBrains.CommonControls.Validation
{
  public class TextValidatorReentrantSafe : TextValidator
  {
    private readonly IShellLocks myLocks;

    public TextValidatorReentrantSafe(
      Control control, ValidatorSeverity severity, RichText message, Func<string, bool> funcIsValid,
      [NotNull] IShellLocks locks, [NotNull] WindowsMessageHookManager windowsMessageHookManager)
      : base(control, severity, message, funcIsValid, windowsMessageHookManager)
    {
      myLocks = locks;
    }

    public override void Update()
    {
      // The lambda repeats the base Update's logic rather than calling it, so a change to one must
      // be mirrored in the other.
      myLocks.ExecuteOrQueueReadLock(
        "TextValidator.Update",
        () => Severity = !Control.Enabled || myChecker(Control.Text) ? ValidatorSeverity.None : myDefaultSeverity);
    }
  }
}
