using System.Windows.Forms;
using JetBrains.UI.Application;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Validate the given range of values of <see cref="NumericUpDown" />.
  /// </summary>
  public class DecimalRangeValidator : ControlValidator
  {
    readonly NumericUpDown myA;
    readonly NumericUpDown myB;

    /// <summary>
    ///   Initializes a new instance of the <see cref="DecimalRangeValidator" /> class.
    /// </summary>
    /// <param name="a">The A control; minimal value</param>
    /// <param name="b">The B control; maximal value</param>
    /// <param name="windowsMessageHookManager">The <see cref="WindowsMessageHookManager" />.</param>
    public DecimalRangeValidator(NumericUpDown a, NumericUpDown b, WindowsMessageHookManager windowsMessageHookManager)
      : base(a, windowsMessageHookManager)
    {
      // The icon attaches to a, the minimum control; b is watched only through its own listener.
      myA = a;
      myB = b;
      Message = "Minimal value should be less than maximal";

      // The base class only watches a, so b needs a separate listener to trigger Update when the
      // maximum changes.
      var bListener = ControlListenerFactory.CreateControlListener(b);
      bListener.ControlStateChanged += (_, __) => Update();
    }

    /// <summary>
    ///   Updates the <see cref="ControlValidator.Severity" /> based on the control's current state.
    /// </summary>
    public override void Update()
    {
      // Severity is always Error on failure; the constructor sets no other level.
      Severity = IsValid() ? ValidatorSeverity.None : ValidatorSeverity.Error;
    }

    bool IsValid()
    {
      // Either control being disabled skips the check, so a disabled range never shows an error.
      if (!myA.Enabled || !myB.Enabled) return true;
      // Equal values pass, for example 5 and 5 is valid and 6 and 5 is not.
      return myA.Value <= myB.Value;
    }
  }
}
