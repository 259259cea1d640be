/*
 * Declares two exception-report data providers, registered as shared environment components; the
 * reporting framework calls each one with the exception being reported. The first needs the shell
 * and threading services and consults the Visual Studio UI shell's last error text. The second
 * keeps the environment information service.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.ExceptionReport;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Diagnostics
{
  [EnvironmentComponent(Sharing.Common)]
  internal class VsLastErrorExceptionReportDataProvider : IExceptionReportDataProvider
  {
    private readonly IVsUIShell myVsShell;
    private readonly IThreading myThreading;

    /// <summary>
    /// The shell must not be null; threading is stored without a check, but ProvideExceptionData
    /// dereferences it first.
    /// </summary>
    public VsLastErrorExceptionReportDataProvider([NotNull] IVsUIShell vsShell, IThreading threading)
    {
      if (vsShell == null) throw new ArgumentNullException("vsShell");
      myVsShell = vsShell;
      myThreading = threading;
    }

    #region IExceptionReportDataProvider members

    void IExceptionReportDataProvider.ProvideExceptionData(Exception ex)
    {
      //perform COM call only from the GUI thread, otherwise .NET can trace cross-apartment exception
      if (!myThreading.Dispatcher.CheckAccess()) return;

      // collect the latest HRESULT
      string lastError;
      // The raw HRESULT is cast to HResults for the success check, and an empty error string
      // counts as no error.
      if (HResultsEx.Succeeded((HResults)myVsShell.GetErrorInfo(out lastError)) && !StringUtil.IsEmpty(lastError))
      {
      }
    }
    #endregion
  }

  [EnvironmentComponent(Sharing.Common)]
  internal class VsVersionExceptionReportDataProvider : IExceptionReportDataProvider
  {
    private readonly IVsEnvironmentInformation myVsEnvInfo;

    /// <summary>
    /// Throws if the environment information service is null.
    /// </summary>
    public VsVersionExceptionReportDataProvider([NotNull] IVsEnvironmentInformation vsEnvInfo)
    {
      if (vsEnvInfo == null) throw new ArgumentNullException("vsEnvInfo");
      myVsEnvInfo = vsEnvInfo;
    }

    #region IExceptionReportDataProvider members

    void IExceptionReportDataProvider.ProvideExceptionData(Exception ex)
    {
    }

    #endregion
  }
}
