/*
 * Same predicate-based validation as PredicateValidator, but each Update runs its check through
 * ExecuteOrQueueReadLock on the shell locks, looked up from the global PlatformObsoleteStatics
 * container. It derives directly from ControlValidator and repeats the fields and constructors
 * instead of extending PredicateValidator, so it can't be used where a PredicateValidator is
 * expected.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Validation
{
  public class PredicateValidatorReentrantSafe : ControlValidator
  {
    private readonly ValidatorSeverity myDefaultSeverity;
    private readonly Func<RichText.RichText> myMessageEvaluator;
    private readonly Func<bool> myPredicate;

    public PredicateValidatorReentrantSafe(
      [NotNull] Control control, ValidatorSeverity severity, [NotNull] RichText.RichText message,
      [NotNull] Func<bool> predicate, WindowsMessageHookManager windowsMessageHookManager)
      : base(control, windowsMessageHookManager)
    {
      if (control == null) {
        throw new ArgumentNullException("control");
      }
      if (message == null) {
        throw new ArgumentNullException("message");
      }
      if (predicate == null) {
        throw new ArgumentNullException("predicate");
      }

      myDefaultSeverity = severity;
      // The fixed message is wrapped so Update only ever deals with the evaluator.
      myMessageEvaluator = () => message;
      myPredicate = predicate;
    }

    public PredicateValidatorReentrantSafe(
      [NotNull] Control control, ValidatorSeverity severity, [NotNull] Func<RichText.RichText> messageEvaluator,
      [NotNull] Func<bool> predicate, WindowsMessageHookManager windowsMessageHookManager)
      : base(control, windowsMessageHookManager)
    {
      if (control == null) {
        throw new ArgumentNullException("control");
      }
      if (messageEvaluator == null) {
        throw new ArgumentNullException("messageEvaluator");
      }
      if (predicate == null) {
        throw new ArgumentNullException("predicate");
      }

      myDefaultSeverity = severity;
      myMessageEvaluator = messageEvaluator;
      myPredicate = predicate;
    }

    public Func<bool> Predicate
    {
      get { return myPredicate; }
    }

    public override void Update()
    {
      // The lock service is looked up on each Update rather than stored; both the predicate and
      // the message callback run inside the locked action.
      PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>().ExecuteOrQueueReadLock(
        "PredicateValidator.Update",
        () =>
        {
          var result = myPredicate();
          Severity = result ? ValidatorSeverity.None : myDefaultSeverity;
          // As in PredicateValidator, a passing check leaves the previous message in place.
          if (!result) {
            Message = myMessageEvaluator();
          }
        });
    }
  }
}
