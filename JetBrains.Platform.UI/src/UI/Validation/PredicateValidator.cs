/*
 * A control validator driven by a parameterless predicate rather than by the control's text. When
 * the predicate fails, severity becomes the default and the message is evaluated afresh, either
 * from a fixed RichText or from a callback. Each Update runs the predicate again.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Validation
{
  public class PredicateValidator : ControlValidator
  {
    private readonly ValidatorSeverity myDefaultSeverity;
    private readonly Func<RichText.RichText> myMessageEvaluator;
    private readonly Func<bool> myPredicate;

    public PredicateValidator(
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
      // The fixed message is wrapped in a lambda so both constructors feed the same evaluator
      // path.
      myMessageEvaluator = () => message;
      myPredicate = predicate;
    }

    public PredicateValidator(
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

    /// <summary>
    /// Unlike TextValidator, the enabled state isn't consulted. Example: a false predicate gives
    /// the default severity and a freshly evaluated message; a later true gives None but leaves
    /// that old message in place.
    /// </summary>
    public override void Update()
    {
      var result = myPredicate();
      Severity = result ? ValidatorSeverity.None : myDefaultSeverity;
      if (!result)
      {
        Message = myMessageEvaluator();
      }
    }
  }
}
