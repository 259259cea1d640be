/*
 * Binds a CustomProgressDialog to a progress indicator model for a given lifetime. The indicator's
 * fraction, name and step name drive the dialog's value and two description lines, and the user's
 * cancel flows back into the indicator.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;


namespace JetBrains.UI.Application.Progress
{
  public static class CustomProgressDialogEx
  {
    public static void BindToProgressIndicator([NotNull] this CustomProgressDialog dlg, [NotNull] Lifetime lifetime, [NotNull] IProgressIndicatorModel indicator)
    {
      if (dlg == null)
        throw new ArgumentNullException("dlg");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (indicator == null)
        throw new ArgumentNullException("indicator");

      // This is the only binding that runs from the dialog to the indicator. The other three run
      // from the indicator to the dialog.
      dlg.IsUserCanceled.FlowInto(lifetime, indicator.IsCanceled);
      indicator.Fraction.FlowInto(lifetime, dlg.Value);
      indicator.Name.FlowInto(lifetime, dlg.DescriptionLine1);
      indicator.StepName.FlowInto(lifetime, dlg.DescriptionLine2);
    }
  }
}
