/*
 * Environment component that, when asked for data about an exception, reads the current thread's
 * name.
 */
using System;
using System.Threading;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  [EnvironmentComponent(Sharing.Common)]
  public class ManagedThreadNameExceptionReportDataProvider : IExceptionReportDataProvider
  {
    void IExceptionReportDataProvider.ProvideExceptionData(Exception ex)
    {
      var threadName = Thread.CurrentThread.Name;
      StringUtil.IsEmpty(threadName);
    }
  }
}
