/*
 * A validator whose severity comes from a caller-supplied predicate: true clears it to None, false
 * sets it to the severity given at construction. UpdateSync evaluates the predicate at once on the
 * calling thread, while Update hands the same evaluation to the shell locks to run under a read
 * lock, now or queued for later.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.UI.Application;

namespace JetBrains.CommonControls.Validation
{
  public class ExplicitlyManagedValidator : ControlValidator
  {
    private readonly ValidatorSeverity myValidatorSeverity;
    private readonly Func<bool> myPredicate;
    private readonly IShellLocks myLocks;

    public ExplicitlyManagedValidator(Control control, ValidatorSeverity error, string message, Func<bool> predicate, IShellLocks locks, WindowsMessageHookManager windowsMessageHookManager)
      : base(control, windowsMessageHookManager)
    {
      Message = message;
      myPredicate = predicate;
      // The parameter named error is the severity reported whenever the predicate returns false.
      myValidatorSeverity = error;
      myLocks = locks;
    }

    public void UpdateSync()
    {
      Severity = myPredicate() ? ValidatorSeverity.None : myValidatorSeverity;
    }

    public override void Update()
    {
      myLocks.ExecuteOrQueueReadLock("ExplicitlyManagedValidator.Update", () =>
      {
        Severity = myPredicate() ? ValidatorSeverity.None : myValidatorSeverity;
      });
    }
  }
}
