/*
 * A strategy that only logs each exception through the service and asks for no further action.
 */
using JetBrains.Application.Progress;

namespace JetBrains.Application.ExceptionReport
{
  public class SubmitNothingExceptionReportStrategy : IExceptionReportStrategy
  {
    public void Process(ExceptionData exception, IExceptionReportService service, ITaskExecutor taskExecutor)
    {
      service.Log(exception);
    }
  }
}
