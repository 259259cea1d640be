/*
 * A strategy that passes every exception it receives to the service's RequireAction.
 */
using JetBrains.Application.Progress;

namespace JetBrains.Application.ExceptionReport
{
  public class ReportAllExceptionReportStrategy : IExceptionReportStrategy
  {
    public void Process(ExceptionData exception, IExceptionReportService service, ITaskExecutor taskExecutor)
    {
      service.RequireAction(exception);
    }
  }
}
