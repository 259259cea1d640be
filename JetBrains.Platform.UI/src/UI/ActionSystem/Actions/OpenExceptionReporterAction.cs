/*
 * Opens the exception browser of the tracker report service, if that component exists.
 */
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.ActionManagement;
using JetBrains.UI.Application.ExceptionReport;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  public class OpenExceptionReporterAction : IActionHandler
  {
    void IActionHandler.Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      var exceptionData = PlatformObsoleteStatics.Instance.TryGetComponent<SubmitToTrackerExceptionReportServiceComponent>();
      if (exceptionData != null)
      {
        exceptionData.ShowExceptionBrowser();
      }
    }

    bool IActionHandler.Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var productConfigurations = PlatformObsoleteStatics.Instance.TryGetComponent<ProductConfigurations>();
      var exceptionData = PlatformObsoleteStatics.Instance.TryGetComponent<SubmitToTrackerExceptionReportServiceComponent>();

      // Hidden unless exception-report mode is defined or the product runs in internal mode; when
      // ProductConfigurations is absent, visibility is left as it is.
      if (!Defines.IsModeReportExceptions && productConfigurations != null && !productConfigurations.IsInternalMode())
      {
        presentation.Visible = false;
      }

      // Enablement is independent of visibility: it needs the report service and at least one
      // recorded exception.
      return (exceptionData != null) && (exceptionData.ExceptionCount > 0);
    }
  }
}
