/*
 * The six states of the exception report status bar indicator, covering new, read and submitted
 * exceptions and submissions in progress.
 */
namespace JetBrains.UI.Application.ExceptionReport
{
  public enum StatusBarIndicatorState
  {
    NoExceptions,
    ReadException,
    NewException,
    AutomaticSubmissionInProgress,
    UserSubmissionInProgress,
    ExceptionsSubmitted
  }
}
