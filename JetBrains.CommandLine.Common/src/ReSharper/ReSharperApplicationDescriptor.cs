using System;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;

namespace JetBrains.ReSharper
{
  /// <summary>
  /// Base of the command-line tools' product descriptors: what such a tool does not have is left out (no exception
  /// report strategy, no licence reuse check); the links are the company's; the product's birth date is its build date.
  /// The tools give their name, version, assembly list, icon and issue tracker.
  /// </summary>
  public abstract class ReSharperApplicationDescriptor : ApplicationDescriptor
  {
    public override string BuyURL
    {
      get { return Defines.UriCompany.ToString(); }
    }

    public override IExceptionReportStrategy DefaultExceptionReportStrategy
    {
      get { return null; }
    }

    public override bool DoCheckLicenseReuseOverNetwork
    {
      get { return false; }
    }

    public override string EvaluationURL
    {
      get { return Defines.UriCompany.ToString(); }
    }

    public override DateTime ProductBirthDate
    {
      get { return BuiltOn.Date; }
    }
  }
}
