/*
 * A product-shared environment component that takes part in exception reporting as a data provider
 * but adds no data for the exception it is given.
 */
using System;
using JetBrains.Application.Env;

namespace JetBrains.Application.ExceptionReport
{
  [EnvironmentComponent(Sharing.Product)]
  public class ProductSccRevisionExceptionReportDataProvider : IExceptionReportDataProvider
  {
    void IExceptionReportDataProvider.ProvideExceptionData(Exception ex)
    {
    }
  }
}
