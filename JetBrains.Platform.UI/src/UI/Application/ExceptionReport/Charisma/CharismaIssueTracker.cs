/*
 * Adapts CharismaConnector to the IIssueTracker interface. SubmitException prepends a build
 * description to the user's text and swaps in guest credentials for anonymous submissions. It
 * turns any exception the connector lets through into a connection-problem result. Credential
 * checks and the registration link go straight to the connector, while feedback is only logged.
 */
using System;
using System.Net;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.UI.Application.ExceptionReport.Charisma
{
  /// <summary>
  /// Allows submitting exceptions to Charisma bug tracker
  /// </summary>
  public class CharismaIssueTracker: IIssueTracker
  {
    /// <summary>
    /// Passed to the connector on each submission, where it turns on the search for an existing
    /// matching issue.
    /// </summary>
    public bool IsInternal { private get; set; }

    [NotNull]
    public readonly IApplicationDescriptor Descriptor;

    /// <summary>
    /// Used in place of the user's credentials when SubmitAnonymously is set; both default to
    /// "guest".
    /// </summary>
    public string AnonymousUserName { get; set; }
    public string AnonymousPassword { get; set; }
    
    private readonly CharismaConnector myConnector;



    /// <summary>
    /// submitSubsystem is not checked here, but the connector rejects null.
    /// </summary>
    public CharismaIssueTracker([NotNull] Uri server, [NotNull] string projectName, [NotNull] string submitSubsystem, [NotNull] IApplicationDescriptor descriptor)
    {
      if (server == null) { throw new ArgumentNullException("server"); }
      if (projectName == null) { throw new ArgumentNullException("projectName"); }
      if (descriptor == null) { throw new ArgumentNullException("descriptor"); }

      AnonymousUserName = "guest";
      AnonymousPassword = "guest";

      Descriptor = descriptor;

      myConnector = new CharismaConnector(descriptor, server, projectName, submitSubsystem);
    }

    public void SubmitFeedback(LoginInformation loginInformation, string feedback, IProgressIndicator progressIndicator)
    {
      Logger.LogMessage("SubmitFeedback: " + feedback);
    }

    public  void SubmitException(ExceptionData exception, LoginInformation loginInformation, string description, IWebProxy proxy, IWin32Window parentWindow, IProgressIndicator progressIndicator)
    {
      // Product configurations are included only when the platform instance exists; otherwise null
      // is passed.
      var details = AddProductIdentityToLogs.FormatBuildDescription(Descriptor, PlatformObsoleteStatics.HasInstance ? PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations : null);
      
      description = details + Environment.NewLine + description;
      try
      {
        myConnector.SubmitException(
          exception, 
          loginInformation.SubmitAnonymously ? new LoginInformation { UserName = AnonymousUserName, Password = AnonymousPassword } : loginInformation, 
          description, 
          proxy, 
          progressIndicator,
          IsInternal);
      }
      catch (Exception ex)
      {
        // Catches failures from the connector's comment or new-issue requests, so they reach the
        // caller as a result on the property rather than as an exception.
        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateConnectionProblem(ExceptionRenderer.RenderException(ex).Message);
      }
    }

    /// <summary>
    /// Opens the tracker's registration page and returns null, since no credentials are produced
    /// here.
    /// </summary>
    public LoginInformation? Register()
    {
      PlatformObsoleteStatics.Instance.GetComponent<UIApplication>().OpenUri(myConnector.RegisterUri.ToString());
      return null;
    }

    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      return myConnector.VerifyCredentials(loginInformation, proxy);
    }

  }
}
