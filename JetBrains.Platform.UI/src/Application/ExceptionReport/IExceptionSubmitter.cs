using System;
using System.Net;

namespace JetBrains.Application.ExceptionReport
{
  /// <summary>
  /// Sends one exception report, telling its progress through SubmitProgress; the submitter
  /// progress window runs it on a worker thread.
  /// </summary>
  public interface IExceptionSubmitter
  {
    event SubmitProgressEventHandler SubmitProgress;

    SubmissionResult SubmitException(Exception exception, string description, string userName, string password, int buildNumber, IWebProxy proxy, string previousExceptionText);
  }
}
