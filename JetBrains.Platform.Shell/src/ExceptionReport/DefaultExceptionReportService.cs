/*
 * Implements IExceptionReportService with empty Log, Notify and RequireAction bodies, so every
 * exception passed in is ignored.
 */
namespace JetBrains.Application.ExceptionReport
{
  public class DefaultExceptionReportService : IExceptionReportService
  {
    void IExceptionReportService.Log(ExceptionData exception)
    {
    }

    void IExceptionReportService.Notify(ExceptionData exception)
    {
    }

    void IExceptionReportService.RequireAction(ExceptionData exception)
    {
    }
  }
}
