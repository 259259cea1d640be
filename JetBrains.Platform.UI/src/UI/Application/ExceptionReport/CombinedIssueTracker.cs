/*
 * Routes issue-tracker calls to one of two wrapped trackers according to the IsInternal flag, read
 * at the moment of each call. Every interface method delegates the same way, so setting the flag
 * before a call picks that call's target. SubmitException adds one shortcut. An anonymous
 * out-of-memory report with an empty description is answered locally with a fixed issue key and
 * never reaches either tracker, but only when a URL is configured and OOM reporting is off.
 */
using System;
using System.Net;
using System.Windows.Forms;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class CombinedIssueTracker : IIssueTracker
  {
    private readonly IIssueTracker myInternalIssueTracker;
    private readonly IIssueTracker myNormalIssueTracker;
    /// <summary>
    /// Base URL placed in front of the fixed issue key in the local OOM result; it stays null with
    /// the two-argument constructor, which turns the shortcut off.
    /// </summary>
    private readonly string myUrl;
    /// <summary>
    /// False, which is also the default under the two-argument constructor, lets the OOM shortcut
    /// apply; true sends OOM exceptions on like any other exception.
    /// </summary>
    private readonly bool myReportOOMExceptions;

    public CombinedIssueTracker(IIssueTracker internalIssueTracker, IIssueTracker normalIssueTracker)
    {
      myInternalIssueTracker = internalIssueTracker;
      myNormalIssueTracker = normalIssueTracker;
    }

    public CombinedIssueTracker(IIssueTracker internalIssueTracker, IIssueTracker normalIssueTracker, string url, bool reportOOMExceptions)
      : this(internalIssueTracker, normalIssueTracker)
    {
      myUrl = url;
      myReportOOMExceptions = reportOOMExceptions;
    }

    /// <summary>
    /// Write-only from outside and false by default, so the normal tracker serves every call until
    /// a caller sets it.
    /// </summary>
    public bool IsInternal { private get; set; }

    public void SubmitFeedback(LoginInformation loginInformation, string feedback,
      IProgressIndicator progressIndicator)
    {
      if (IsInternal)
        myInternalIssueTracker.SubmitFeedback(loginInformation, feedback, progressIndicator);
      else
        myNormalIssueTracker.SubmitFeedback(loginInformation, feedback, progressIndicator);
    }

    public void SubmitException(ExceptionData exception, LoginInformation loginInformation, string description,
      IWebProxy proxy, IWin32Window parentWindow, IProgressIndicator progressIndicator)
    {
      // All five conditions must hold, so an OOM with a typed description, or one from a signed-in
      // user, still goes to a real tracker; description must be non-null because Trim is called on
      // it.
      if (exception.ExceptionType == typeof(OutOfMemoryException) &&
          loginInformation.SubmitAnonymously &&
          string.IsNullOrEmpty(description.Trim()) &&
          myUrl != null && !myReportOOMExceptions)
      {
        SubmitOOMException(exception);
        return;
      }

      if (IsInternal)
        myInternalIssueTracker.SubmitException(exception, loginInformation, description, proxy, parentWindow,
          progressIndicator);
      else
        myNormalIssueTracker.SubmitException(exception, loginInformation, description, proxy, parentWindow,
          progressIndicator);
    }

    private void SubmitOOMException(ExceptionData exception)
    {
      // Sets the result directly on the exception data without contacting any server; the link is
      // the plain concatenation of myUrl and the key, with no separator added between them.
      exception.ServerActionProperty.Value =
        ExceptionSubmissionResult.CreateSuccess("RSRP-80754",
          string.Format("Created issue {0}", "RSRP-80754"),
          ExceptionSubmissionAction.Unspecified, new Uri(myUrl + "RSRP-80754"));
    }

    public LoginInformation? Register()
    {
      return IsInternal ? myInternalIssueTracker.Register() : myNormalIssueTracker.Register();
    }

    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      return IsInternal
               ? myInternalIssueTracker.VerifyCredentials(loginInformation, proxy)
               : myNormalIssueTracker.VerifyCredentials(loginInformation, proxy);
    }
  }
}
