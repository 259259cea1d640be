/*
 * Binds a SystemProgressDialog to a progress indicator model for a lifetime: user cancellation
 * flows from the dialog into the indicator, while fraction, name and step name flow into the
 * dialog's Value and first two description lines.
 */
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.Application.Progress
{
  public static class SystemProgressDialogEx
  {
    public static void BindToProgressIndicator([NotNull] this SystemProgressDialog dlg, [NotNull] Lifetime lifetime, [NotNull] IProgressIndicatorModel indicator, IThreading invocator)
    {
      if (dlg == null) throw new System.ArgumentNullException("dlg");
      if (lifetime == null) throw new System.ArgumentNullException("lifetime");
      if (indicator == null) throw new System.ArgumentNullException("indicator");

      // The dialog properties are restricted to one thread, so binding must happen on the
      // invocator's dispatcher thread.
      invocator.Dispatcher.AssertAccess();

      dlg.IsUserCanceled.FlowInto(lifetime, indicator.IsCanceled);
      indicator.Fraction.FlowInto(lifetime, dlg.Value);
      indicator.Name.FlowInto(lifetime, dlg.DescriptionLine1);
      indicator.StepName.FlowInto(lifetime, dlg.DescriptionLine2);
    }
  }
}
