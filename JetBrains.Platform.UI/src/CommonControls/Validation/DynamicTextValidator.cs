using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Evaluates the text of the <see cref="ControlValidator.Control" /> and provides the <see cref="ControlValidator.Severity" /> and the <see cref="ControlValidator.Message" /> from that text.
  /// </summary>
  public class DynamicTextValidator : ControlValidator
  {
    /// <summary>
    ///   The function computing the severity and the message from the control's text.
    /// </summary>
    [NotNull] readonly Func<string, JetTuple<ValidatorSeverity, RichText>> myFuncUpdate;

    /// <summary>
    ///   Constructor for the class.
    /// </summary>
    /// <param name="control">The control to which the message icon will be attached to.</param>
    /// <param name="funcUpdate">
    ///   The function for computing the (<see cref="ValidatorSeverity" />, <see cref="RichText" />) from the control's text.
    /// </param>
    /// <param name="windowsMessageHookManager">The <see cref="WindowsMessageHookManager" />.</param>
    /// <exception cref="ArgumentNullException">(<paramref name="control" />,<paramref name="funcUpdate" />) is <c>null</c>.</exception>
    public DynamicTextValidator([NotNull] Control control,
                                [NotNull] Func<string, JetTuple<ValidatorSeverity, RichText>> funcUpdate,
                                WindowsMessageHookManager windowsMessageHookManager)
      : base(control, windowsMessageHookManager)
    {
      // Checked only after the base constructor has run.
      if (funcUpdate == null) throw new ArgumentNullException("funcUpdate");

      myFuncUpdate = funcUpdate;
    }

    /// <summary>
    ///   Updates the <see cref="ControlValidator.Severity" /> based on the control's current state.
    /// </summary>
    public override void Update()
    {
      // A disabled control clears the icon but keeps the last message.
      if (!Control.Enabled)
      {
        Severity = ValidatorSeverity.None;
        return;
      }

      var res = myFuncUpdate(Control.Text);
      // The message is set before the severity, so the icon shows with the new text already in
      // place.
      Message = res.B;
      Severity = res.A;
    }
  }
}
