using System.Collections.Generic;

namespace JetBrains.Application.ExceptionReport
{
  /// <summary>
  /// Keeps every exception reported to it, in order, whatever the report asks for (log, notify or
  /// action), so a caller can look at what was reported while it was attached.
  /// </summary>
  public class StoringExceptionReportService : IExceptionReportService
  {
    private readonly List<ExceptionData> myExceptions = new List<ExceptionData>();

    public ICollection<ExceptionData> Exceptions
    {
      get { return myExceptions; }
    }

    public void Log(ExceptionData exception)
    {
      myExceptions.Add(exception);
    }

    public void Notify(ExceptionData exception)
    {
      myExceptions.Add(exception);
    }

    public void RequireAction(ExceptionData exception)
    {
      myExceptions.Add(exception);
    }
  }
}
