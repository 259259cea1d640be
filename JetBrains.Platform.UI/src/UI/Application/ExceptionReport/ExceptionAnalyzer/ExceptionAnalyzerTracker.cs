/*
 * Adapts ExceptionAnalyzerConnector to the issue-tracker interface. Each exception is sent as a
 * one-element batch, credential checks pass straight through, and registration opens the service's
 * registration URI through the application instead of returning credentials. Feedback is only
 * written to the log.
 */
using System;
using System.Net;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.UI.Application.ExceptionReport.ExceptionAnalyzer
{
  public class ExceptionAnalyzerTracker : IIssueTracker
  {
    private readonly ExceptionAnalyzerConnector myConnector;

    public ExceptionAnalyzerTracker(Uri exceptionAnalyzerUri, IApplicationDescriptor descriptor)
    {
      myConnector = new ExceptionAnalyzerConnector(exceptionAnalyzerUri, descriptor);
    }

    public bool IsInternal { private get; set; }

    public void SubmitFeedback(LoginInformation loginInformation, string feedback,
      IProgressIndicator progressIndicator)
    {
      // Nothing is sent to the server; the feedback text only goes to the log.
      Logger.LogMessage("SubmitFeedback: " + feedback);
    }

    public void SubmitException(ExceptionData exception, LoginInformation loginInformation, string description, 
      IWebProxy proxy, IWin32Window parentWindow, IProgressIndicator progressIndicator)
    {
      // The connector writes results onto the ExceptionData's ServerActionProperty; nothing is
      // returned here.
      myConnector.SubmitExceptions(new[] { exception }, description, loginInformation, proxy, progressIndicator);
    }

    public LoginInformation? Register()
    {
      // Null on any server or network failure, and then nothing is opened.
      var uri = myConnector.GetRegisterUri();
      if (uri != null)
      {
        PlatformObsoleteStatics.Instance.GetComponent<UIApplication>().OpenUri(uri);
      }
      // Returns null in every case; the only effect is that a registration URI, when available, is
      // opened.
      return null;
    }

    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      return myConnector.VerifyCredentials(loginInformation, proxy);
    }
  }
}
