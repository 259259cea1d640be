/*
 * Reports an error to the user through native Windows message boxes; Log does nothing, while
 * Notify and RequireAction both call the static ShowException. ShowException runs inside a guard
 * shared by every instance and builds its texts from the exception's rendered form, with
 * fallbacks. It then shows a Retry/Cancel box, and on Retry a second box with the full technical
 * text.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class MessageBoxExceptionReportService : IExceptionReportService
  {
    /// <summary>
    /// Static, so one guard covers every instance as well as direct calls to ShowException.
    /// </summary>
    [NotNull] private static readonly LocalReentrancyGuard mySingleMessageBox = new LocalReentrancyGuard();

    public MessageBoxExceptionReportService()
    {
    }

    public MessageBoxExceptionReportService([CanBeNull] string sProductName)
    {
      ProductName = sProductName;
    }

    public string ProductName { get; set; }

    public static void ShowException([NotNull] ExceptionData exception, [CanBeNull] string sProductName)
    {
      mySingleMessageBox.TryExecute(() =>
        {
          if (sProductName == null)
            sProductName = Defines.ProductName;

          string sExceptionMessage = "Error Message Not Available.";
          string sExceptionData = "Error Data Not Available.";
          // If rendering throws, the error is logged and the exception's own Message and ToString
          // are tried instead. Each fallback is wrapped on its own, so one that fails leaves its
          // "Not Available" default.
          try
          {
            ExceptionText renderedException = exception.RenderedException;
            sExceptionMessage = renderedException.Message;
            sExceptionData = renderedException.FullText;
          } catch (Exception ex)
          {
            Logger.DropException(ex);
            Logger.CatchSilent(() => sExceptionMessage = exception.Message);
            Logger.CatchSilent(() => sExceptionData = exception.ToString());
          }

          string sHead = CompanyInfo.Name + " " + sProductName + " has encountered a runtime error.";
          string sTail = "Click Retry to get the detailed information for technical support.";
          string sHeaderCaption = sProductName + " – Runtime Error";

          // A background thread would not keep the process alive while the modal box waits. The
          // old flag is restored in finally, even if showing the box throws.
          bool bIsBackground = Thread.CurrentThread.IsBackground;
          Thread.CurrentThread.IsBackground = false;
          try
          {
            unsafe
            {
              const uint MB_RETRYCANCEL = 0x5;
              const uint MB_ICONSTOP = 0x10;
              const uint MB_DEFBUTTON2 = 0x100;
              const int IDRETRY = 4;
              // These are the Win32 flags for Retry and Cancel buttons, a stop icon, and the
              // second button (Cancel) as the default, so pressing Enter closes the box without
              // showing the technical data.
              int result = User32Dll.MessageBoxW(null, sHead + "\n\n" + sExceptionMessage + "\n\n" + sTail, sHeaderCaption,
                                                 MB_RETRYCANCEL | MB_ICONSTOP | MB_DEFBUTTON2);
              if (result == IDRETRY)
              {
                string sTitle = sHeaderCaption + " – Technical Data";
                string sLead = "Technical data follows.\n" +
                               "Hint: Ctrl+C copies the text of system message boxes to Clipboard.\n" +
                               "________________________________________________________________";

                User32Dll.MessageBoxW(null, sHead + "\n" + sLead + "\n\n" + sExceptionData, sTitle, MB_ICONSTOP);
              }
            }
          } finally
          {
            Thread.CurrentThread.IsBackground = bIsBackground;
          }
        });
    }

    void IExceptionReportService.Log(ExceptionData exception)
    {
    }

    void IExceptionReportService.Notify(ExceptionData exception)
    {
      ShowException(exception, ProductName);
    }

    void IExceptionReportService.RequireAction(ExceptionData exception)
    {
      ShowException(exception, ProductName);
    }
  }
}
