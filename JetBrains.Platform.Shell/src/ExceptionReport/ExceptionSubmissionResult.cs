/*
 * Records the outcome of sending a report, each stamped with the local time it was created. A
 * success carries an issue id, link and action; a login, connection or content failure carries a
 * message. The nested ServerAction pairs a label with an action to run on an ExceptionData.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.Application.ExceptionReport
{
  [Serializable]
  public class ExceptionSubmissionResult
  {
    public string IssueId { get; private set; }
    public Uri IssueUri { get; private set; }
    public string Message { get; set; }
    public ExceptionSubmissionStatus Status { get; private set; }
    public ExceptionSubmissionAction Action { get; private set; }
    public DateTime WhenSubmitted { get; private set; }

    /// <summary>
    /// These defaults apply to every factory, so failure results still carry Action NewIssue while
    /// IssueId and IssueUri stay null.
    /// </summary>
    protected ExceptionSubmissionResult()
    {
      Status = ExceptionSubmissionStatus.Success;
      Action = ExceptionSubmissionAction.NewIssue;
    }

    /// <summary>
    /// Only this factory fills IssueId, IssueUri and the chosen action.
    /// </summary>
    public static ExceptionSubmissionResult CreateSuccess(string issueId, string message, ExceptionSubmissionAction action, Uri uri)
    {
      return new ExceptionSubmissionResult
      {
        Message = message,
        IssueId = issueId,
        IssueUri = uri,
        Status = ExceptionSubmissionStatus.Success,
        Action = action,
        WhenSubmitted = DateTime.Now
      };
    }

    public static ExceptionSubmissionResult CreateLoginProblem(string message)
    {
      return new ExceptionSubmissionResult
      {
        Message = message,
        Status = ExceptionSubmissionStatus.LoginProblem,
        WhenSubmitted = DateTime.Now
      };
    }

    public static ExceptionSubmissionResult CreateConnectionProblem(string message)
    {
      return new ExceptionSubmissionResult
      {
        Message = message,
        Status = ExceptionSubmissionStatus.ConnectionProblem,
        WhenSubmitted = DateTime.Now
      };
    }

    public static ExceptionSubmissionResult CreateContentProblem(string message)
    {
      return new ExceptionSubmissionResult
      {
        Message = message,
        Status = ExceptionSubmissionStatus.ContentProblem,
        WhenSubmitted = DateTime.Now
      };
    }

    public class ServerAction
    {
      [NotNull]
      public string Text { get; private set; }
      [NotNull]
      public Action<ExceptionData> Action { get; private set; }

      /// <summary>
      /// Both arguments are required; null throws ArgumentNullException.
      /// </summary>
      public ServerAction([NotNull] string text, [NotNull] Action<ExceptionData> action)
      {
        if (text == null) throw new ArgumentNullException("text");
        if (action == null) throw new ArgumentNullException("action");

        Text = text;
        Action = action;
      }
    }
  }
}
