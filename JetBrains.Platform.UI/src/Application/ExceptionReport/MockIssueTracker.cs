/*
 * Acts as an issue tracker without using the network. The user picks the submission outcome in a
 * Yes/No box, registration makes up credentials, every credential check passes and feedback is
 * ignored.
 */
using System;
using System.Net;
using System.Windows.Forms;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class MockIssueTracker : IIssueTracker
  {
    public bool IsInternal { private get; set; }

    public void SubmitFeedback(LoginInformation loginInformation, string feedback, IProgressIndicator progressIndicator)
    {
    }

    public void SubmitException(ExceptionData exception, LoginInformation loginInformation,
                                string description, IWebProxy proxy, IWin32Window parentWindow,
                                IProgressIndicator progressIndicator)
    {
      // Yes stores a success in the exception's ServerActionProperty as a new issue, with an id
      // from MOCK-0 to MOCK-99; No stores a login failure there.
      if (JetBrains.Util.MessageBox.ShowYesNo("Submit successfully?", "Mock Submitter"))
      {
        int r = new Random().Next(100);
        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateSuccess(
          string.Format("MOCK-{0}", r), "Created issue", ExceptionSubmissionAction.NewIssue,
          new Uri(string.Format("http://localhost/issues/MOCK-{0}", r)));
      } else
        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateLoginProblem("Could not login");
    }

    public LoginInformation? Register()
    {
      // The same random 10-character name is used as both user name and password.
      string generatedUsername = StringUtil.GenerateRandomName(10);
      return new LoginInformation {UserName = generatedUsername, Password = generatedUsername};
    }

    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      return CredentialsVerificationResult.Ok;
    }
  }
}
