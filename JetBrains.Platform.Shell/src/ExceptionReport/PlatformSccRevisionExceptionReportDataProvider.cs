/*
 * Environment component implementing the exception report data provider interface; its
 * ProvideExceptionData leaves the exception unchanged.
 */
using System;
using JetBrains.Application.Env;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  [EnvironmentComponent(Sharing.Common)]
  public class PlatformSccRevisionExceptionReportDataProvider : IExceptionReportDataProvider
  {
    void IExceptionReportDataProvider.ProvideExceptionData(Exception ex)
    {
    }
  }
}
