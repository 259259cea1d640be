/*
 * Reports an exception to a JIRA issue tracker over XML-RPC and records each occurrence with a
 * separate duplicate-matching error service. SubmitException builds a description, asks the error
 * service whether the exception's hash already maps to an issue, and logs in to JIRA. It then
 * either creates a new issue or comments on the existing one, and finally posts the occurrence to
 * the error service. Each remote call goes through XmlRpcEx.AsyncExecuteTimeout with the progress
 * indicator's cancel flag and a timeout, and the outcome is stored in the exception's
 * ServerActionProperty instead of being returned. The nested client classes map local method names
 * to remote XML-RPC methods, and the two structs define the members sent to and read from the
 * error service.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using CookComputing.XmlRpc;
using JetBrains.Annotations;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Progress;
using JetBrains.Application.XmlRpc;
using JetBrains.UI.Application;
using JetBrains.Util;
using Logger = JetBrains.Util.Logger;

namespace JetBrains.Application.ExceptionReport
{
  public class JiraIssueTracker : IIssueTracker
  {
    private const string ExceptionIssueType = "Exception";
    private const string NormalPriorityName = "Normal";
    /// <summary>
    /// Used in place of the caller's credentials when the supplied user name is empty; the JIRA
    /// login, the comment call and the error service authorization then all run under this account.
    /// </summary>
    private static readonly LoginInformation Anonymous = new LoginInformation { UserName = "anonymous", Password = "anonymous" };
    /// <summary>
    /// Per-call timeout for every remote call in SubmitException; VerifyCredentials passes its own
    /// 10-second value instead.
    /// </summary>
    private static readonly TimeSpan ourDefaultOperationTimeout = TimeSpan.FromSeconds(5);

    private readonly string myProjectKey;
    private readonly string mySubmitComponent;
    private readonly string myJiraUrl;

    [NotNull]
    public readonly IApplicationDescriptor Descriptor;
    /// <summary>
    /// Custom-field entry attached to each created issue to carry the build number. Only its id is
    /// set here; its "values" entry is overwritten on every issue creation, so one instance is
    /// reused across calls.
    /// </summary>
    private readonly XmlRpcStruct myBuildField;

    /// <summary>
    /// All four arguments must be non-null. The URL is the JIRA base to which "/rpc/xmlrpc",
    /// "/browse/" and an issue key are appended, so a trailing slash would produce a doubled slash
    /// in those addresses.
    /// </summary>
    public JiraIssueTracker([NotNull] string jiraUrl, [NotNull] string projectKey, [NotNull] string submitComponent, [NotNull] IApplicationDescriptor descriptor)
    {
      if (jiraUrl == null)
        throw new ArgumentNullException("jiraUrl");
      if (projectKey == null)
        throw new ArgumentNullException("projectKey");
      if (submitComponent == null)
        throw new ArgumentNullException("submitComponent");
      if (descriptor == null)
        throw new ArgumentNullException("descriptor");
      myJiraUrl = jiraUrl;
      myProjectKey = projectKey;
      mySubmitComponent = submitComponent;
      Descriptor = descriptor;
      myBuildField = new XmlRpcStruct();
      myBuildField["customfieldId"] = "customfield_10010";
    }

    public void SubmitFeedback(LoginInformation loginInformation, string feedback, IProgressIndicator progressIndicator)
    {
      // This tracker has no feedback path; every call throws NotSupportedException.
      throw new NotSupportedException();
    }

    /// <summary>
    /// Submits one exception report and returns nothing. Inside the try block, every failure is
    /// caught and stored in exception.ServerActionProperty, and a cancellation leaves that property
    /// null. The indicator gets five steps: the duplicate check, the login, issue creation or
    /// commenting, the authorization, and the post.
    /// </summary>
    public void SubmitException(ExceptionData exception, LoginInformation loginInformation, string description, IWebProxy proxy, IWin32Window parentWindow, IProgressIndicator progressIndicator)
    {
      // The build description goes first in the text. Product configurations are included only
      // when the static platform instance exists; otherwise null is passed.
      description = description.AppendLine(AddProductIdentityToLogs.FormatBuildDescription(Descriptor, !PlatformObsoleteStatics.HasInstance ? null : PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations));
      if (!StringUtil.IsEmpty(exception.HeaderText))
        description = description.AppendLine(exception.HeaderText);

      // Links this report to an earlier one. If the earlier report produced an issue, its id is
      // used; otherwise its summary is used. For example, an earlier result with IssueId "X-12"
      // adds "Previous exception:X-12".
      ExceptionData previousException = exception.PreviousException;
      if (previousException != null)
      {
        string previousExceptionInfo;
        if (previousException.ServerActionProperty.Value != null && !StringUtil.IsEmpty(previousException.ServerActionProperty.Value.IssueId))
          previousExceptionInfo = previousException.ServerActionProperty.Value.IssueId;
        else
          previousExceptionInfo = previousException.Summary;
        description = description.AppendLine("Previous exception:" + previousExceptionInfo);
      }

      try
      {
        // Clears any earlier result first, so an early return on cancellation leaves no stale
        // success or error in the property.
        exception.ServerActionProperty.Value = null;
        if (StringUtil.IsEmpty(loginInformation.UserName))
          loginInformation = Anonymous;
        progressIndicator.Start(5);

        // The SGML-encoded trace becomes the error service's message and error description, while
        // the raw trace below fills the stack field.
        string shortExceptionText = StringUtil.EncodeStringForSgml(exception.FullStacktrace);
        string fullExceptionText = exception.FullStacktrace;

        // The hash is the only key passed to the duplicate check, and it is compared against the
        // returned record.
        string md5Hash = exception.Hash;

        // Requests to the error service are written with the ISO-8859-1 encoding. The proxy, when
        // given, is applied to this client and also to the JIRA client below.
        var errorReport = new ErrorReportService
          {
            XmlEncoding = Encoding.GetEncoding("ISO-8859-1"),
          };
        if (proxy != null)
          errorReport.Proxy = proxy;

        progressIndicator.CurrentItemText = "Checking for existing exceptions";
        var exceptionRecord = new ExceptionStruct();
        try
        {
          // A fault from the check is swallowed and leaves the default record in place, which the
          // test below treats as no existing issue. Other exceptions, such as a timeout, reach the
          // outer catch instead.
          exceptionRecord = XmlRpcEx.AsyncExecuteTimeout(
              () => errorReport.BeginCheckException(md5Hash, null, null),
              ar => errorReport.EndCheckException(ar),
              () => progressIndicator.IsCanceled,
              ourDefaultOperationTimeout);
        }
        catch (XmlRpcFaultException)
        { }
        progressIndicator.Advance();
        // Both conditions must hold. The default record has a null hash and thread 0, so it fails
        // both. A returned record with a matching hash but thread 0 still leads to a new issue.
        bool foundExisting = exceptionRecord.ExceptionHash == md5Hash && exceptionRecord.ExceptionItnThread > 0;

        var jiraService = new JiraService
          {
            Url = myJiraUrl + "/rpc/xmlrpc",
          };
        if (proxy != null)
          jiraService.Proxy = proxy;

        progressIndicator.CurrentItemText = "Logging in to JIRA";
        // The token starts empty. If the login faults, the fault is printed and the token stays
        // empty, and this is reported below as a credentials problem. Network errors and timeouts
        // propagate to the outer catch and are reported as a connection problem.
        string loginToken = "";
        try
        {
          loginToken = XmlRpcEx.AsyncExecuteTimeout(
            () => jiraService.BeginLogin(loginInformation.UserName, loginInformation.Password, null, null),
            ar => jiraService.EndLogin(ar),
            () => progressIndicator.IsCanceled,
            ourDefaultOperationTimeout
            );
        }
        catch (XmlRpcFaultException e)
        {
          Console.WriteLine(e);
        }
        // Cancellation is checked before the empty-token test, so a canceled login is not
        // misreported as bad credentials.
        if (progressIndicator.IsCanceled)
          return;
        progressIndicator.Advance();

        if (StringUtil.IsEmpty(loginToken))
        {
          exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateLoginProblem("Cannot login. Please check login credentials.");
          return;
        }

        if (!foundExisting)
        {
          // Occupies one step of the outer five and splits it into four of its own: components,
          // issue types, priorities and creation.
          using (var jiraCreateIssueIndicator = new SubProgressIndicator(progressIndicator, 1))
          {
            jiraCreateIssueIndicator.Start(4);
            jiraCreateIssueIndicator.CurrentItemText = "Getting project properties";
            var components = XmlRpcEx.AsyncExecuteTimeout(
              () => jiraService.BeginGetComponents(loginToken, myProjectKey, null, null),
              ar => jiraService.EndGetComponents(ar),
              () => progressIndicator.IsCanceled,
              ourDefaultOperationTimeout
              );
            if (progressIndicator.IsCanceled)
              return;
            jiraCreateIssueIndicator.Advance();
            if (components == null)
              throw new ApplicationException("Could not load components list.");
            var issueTypes = XmlRpcEx.AsyncExecuteTimeout(
              () => jiraService.BeginGetIssueTypes(loginToken, null, null),
              ar => jiraService.EndGetIssueTypes(ar),
              () => progressIndicator.IsCanceled,
              ourDefaultOperationTimeout
              );
            if (progressIndicator.IsCanceled)
              return;
            jiraCreateIssueIndicator.Advance();
            if (issueTypes == null)
              throw new ApplicationException("Could not load issue types.");
            var priorities = XmlRpcEx.AsyncExecuteTimeout(
              () => jiraService.BeginGetPriorities(loginToken, null, null),
              ar => jiraService.EndGetPriorities(ar),
              () => progressIndicator.IsCanceled,
              ourDefaultOperationTimeout
              );
            if (progressIndicator.IsCanceled)
              return;
            jiraCreateIssueIndicator.Advance();
            if (priorities == null)
              throw new ApplicationException("Could not load priorities list.");
            // Components are matched by exact name. If none matches, the array is empty and the
            // issue is created without components, whereas a missing issue type or priority aborts
            // with an exception.
            var issueComponents = components.Where(c => (string)c["name"] == mySubmitComponent).ToArray();
            var issueType = issueTypes.FirstOrDefault(it => (string)it["name"] == ExceptionIssueType);
            if (issueType == null)
              throw new ApplicationException("Exception issue type is not registered in JIRA.");
            var priority = priorities.FirstOrDefault(p => (string)p["name"] == NormalPriorityName);
            if (priority == null)
              throw new ApplicationException("Normal priority is not registered in JIRA.");

            var issue = new XmlRpcStruct();
            issue["project"] = myProjectKey;
            issue["components"] = issueComponents;
            issue["type"] = issueType["id"];
            issue["priority"] = priority["id"];
            issue["summary"] = exception.Summary;
            // AppendLine returns the combined text here without reassigning description, so the
            // stack trace goes only into the new issue and not into the later error record.
            issue["description"] = description.AppendLine(exception.FullStacktrace);
            int buildNumber = 0;
            // The build number and custom field are set only when the static platform instance
            // exists. Otherwise buildNumber stays 0, the issue has no custom fields, and the
            // record below carries "0".
            if (PlatformObsoleteStatics.HasInstance)
            {
              buildNumber = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductVersion.Build;
              myBuildField["values"] = new[] { buildNumber.ToString(NumberFormatInfo.InvariantInfo) };
              issue["customFieldValues"] = new[] { myBuildField };
            }
            jiraCreateIssueIndicator.CurrentItemText = "Creating issue";

            issue = XmlRpcEx.AsyncExecuteTimeout(
              () => jiraService.BeginCreateIssue(loginToken, issue, null, null),
              ar => jiraService.EndCreateIssue(ar),
              () => progressIndicator.IsCanceled,
              ourDefaultOperationTimeout
              );
            if (progressIndicator.IsCanceled)
              return;
            if (issue == null)
              throw new ApplicationException("Could not create issue.");
            jiraCreateIssueIndicator.Advance();
            // The issue number is taken from the returned key by stripping the project key and the
            // hyphen. For example, project "ABC" and key "ABC-1234" give 1234. A key with another
            // prefix or a non-numeric tail throws, and the outer catch reports it.
            int itnThread = int.Parse(((string)issue["key"]).Substring((myProjectKey + "-").Length));

            // Replaces the default record, so the post and the final issue key use the newly
            // created number. The date is local time.
            exceptionRecord = new ExceptionStruct
              {
                ExceptionHash = md5Hash,
                ExceptionMessage = shortExceptionText,
                ExceptionDate = DateTime.Now,
                ExceptionStack = fullExceptionText ?? string.Empty,
                ExceptionItnThread = itnThread,
                ExceptionBuildNumber = buildNumber.ToString(CultureInfo.InvariantCulture),
                ExceptionProductCode = !PlatformObsoleteStatics.HasInstance ? "ReSharper" : PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductName,
                ExceptionScrambled = false,
              };
          }
        }
        else
        {
          // For a known duplicate, the summary is added to the text, and the comment is sent with
          // the user name and password rather than the login token, using the key rebuilt from the
          // stored thread number.
          description = description.AppendLine(exception.Summary);
          progressIndicator.CurrentItemText = "Updating issue";
          // A false result counts as cancellation if the indicator is canceled, and as a failure
          // otherwise.
          if (!XmlRpcEx.AsyncExecuteTimeout(
            () => jiraService.BeginAddIssueComment(loginInformation.UserName, loginInformation.Password,
                                                   myProjectKey + "-" + exceptionRecord.ExceptionItnThread, description, null, null),
            jiraService.EndAddIssueComment,
            () => progressIndicator.IsCanceled,
            ourDefaultOperationTimeout
            ))
          {
            if (progressIndicator.IsCanceled)
              return;
            throw new ApplicationException("Could not update issue.");
          }
          progressIndicator.Advance();
        }

        progressIndicator.CurrentItemText = "Posting error";
        // The login name may be the anonymous one. The returned notifier id is required for the
        // error record, so a null result aborts the submission.
        string errorNotifierId = XmlRpcEx.AsyncExecuteTimeout(
          () => errorReport.BeginAuthorize("eap", loginInformation.UserName, null, null),
          ar => errorReport.EndAuthorize(ar),
          () => progressIndicator.IsCanceled,
          ourDefaultOperationTimeout
          );
        if (progressIndicator.IsCanceled)
          return;
        if (errorNotifierId == null)
          throw new ApplicationException("Could not authorize to exception duplicates matcher.");
        progressIndicator.Advance();
        // The error record describes this single occurrence. The OS string comes from
        // Environment.OSVersion and the action is left empty.
        var newError = new ErrorStruct
          {
            ErrorDate = DateTime.Now,
            ErrorDescription = shortExceptionText,
            ErrorNotifierId = errorNotifierId,
            ErrorOs = Environment.OSVersion.ToString(),
            ErrorAction = string.Empty,
          };

        // Passes !foundExisting as the third argument, so it is true only when an issue was just
        // created. The false-result handling matches the comment call above.
        if (!XmlRpcEx.AsyncExecuteTimeout(
          () => errorReport.BeginPostError(newError, exceptionRecord, !foundExisting, null, null),
          errorReport.EndPostError,
          () => progressIndicator.IsCanceled,
          ourDefaultOperationTimeout))
        {
          if (progressIndicator.IsCanceled)
            return;
          throw new ApplicationException("Could not post error.");
        }
        progressIndicator.Advance();
        // Both branches leave exceptionRecord holding the issue number, so the key and link take
        // the same form either way. For example, "ABC" and 1234 give "ABC-1234" and the base URL
        // plus "/browse/ABC-1234".
        string issueID = myProjectKey + "-" + exceptionRecord.ExceptionItnThread;
        exception.ServerActionProperty.Value =
          ExceptionSubmissionResult.CreateSuccess(issueID,
                                                  string.Format(foundExisting ? "Updated issue {0}" : "Created issue {0}", issueID),
                                                  foundExisting ? ExceptionSubmissionAction.Comment : ExceptionSubmissionAction.NewIssue,
                                                  new Uri(myJiraUrl + "/browse/" + issueID));
      }
      catch (Exception e)
      {
        // Any exception in the try block becomes a connection problem carrying the rendered
        // message, and it is also logged. This includes the ApplicationExceptions thrown for
        // missing JIRA data, parse errors and timeouts.
        exception.ServerActionProperty.Value =
          ExceptionSubmissionResult.CreateConnectionProblem(ExceptionRenderer.RenderException(e).Message);
        Logger.LogException(e);
      }
    }

    /// <summary>
    /// Opens the sign-up page through the static platform instance and returns null, so
    /// registration never hands credentials back to the caller.
    /// </summary>
    public LoginInformation? Register()
    {
      PlatformObsoleteStatics.Instance.GetComponent<UIApplication>().OpenUri("http://www.issues.example/jira/secure/Signup!default.jspa");
      return null;
    }

    /// <summary>
    /// Succeeds only if the login call finishes within 10 seconds without throwing; the returned
    /// token is not inspected. Any exception, including a network failure or timeout, is reported
    /// as a user name problem, and the cancel callback always returns false.
    /// </summary>
    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      JiraService jiraService = new JiraService { Url = myJiraUrl + "/rpc/xmlrpc" };
      if (proxy != null)
        jiraService.Proxy = proxy;

      try
      {
        var jiraToken = XmlRpcEx.AsyncExecuteTimeout(
          () => jiraService.BeginLogin(loginInformation.UserName,
                                       loginInformation.Password, null, null),
          ar => jiraService.EndLogin(ar), () => false, TimeSpan.FromSeconds(10));
        return CredentialsVerificationResult.Ok;
      }
      catch (Exception)
      {
        return CredentialsVerificationResult.UserNameProblem;
      }
    }

    /// <summary>
    /// Client for the duplicate-matching service. The synchronous and the Begin methods invoke by the
    /// local method name, which carries the XmlRpcMethod mapping.
    /// </summary>
    [XmlRpcUrl("http://www.errors.example/websupport/error/report?sender=i")]
    public class ErrorReportService : XmlRpcClientProtocol
    {
      [XmlRpcMethod("error.checkException")]
      public ExceptionStruct CheckException(string md5Hash)
      {
        return (ExceptionStruct)Invoke("CheckException", new object[] { md5Hash });
      }

      public XmlRpcAsyncResult BeginCheckException(string md5Hash,
        AsyncCallback callback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("CheckException", new object[] { md5Hash }, this, callback, asyncState);
      }

      public ExceptionStruct EndCheckException(IAsyncResult ar)
      {
        return (ExceptionStruct)EndInvoke(ar);
      }

      [XmlRpcMethod("error.authorize")]
      public string Authorize(string method, string loginName)
      {
        return (string)Invoke("Authorize", new object[2] { method, loginName });
      }

      public XmlRpcAsyncResult BeginAuthorize(string method, string loginName, AsyncCallback callback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("Authorize", new object[2] { method, loginName }, this, callback, asyncState);
      }

      public string EndAuthorize(IAsyncResult ar)
      {
        return (string)EndInvoke(ar);
      }

      [XmlRpcMethod("error.postError")]
      public void PostError(ErrorStruct errStruct, ExceptionStruct excStruct, bool comment)
      {
        Invoke("PostError", new object[3] { errStruct, excStruct, comment });
      }

      public XmlRpcAsyncResult BeginPostError(ErrorStruct errStruct,
        ExceptionStruct excStruct, bool comment, AsyncCallback callback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("PostError", new object[3] { errStruct, excStruct, comment },
          this, callback, asyncState);
      }

      public void EndPostError(IAsyncResult ar)
      {
        EndInvoke(ar);
      }
    }

    /// <summary>
    /// Carries no XmlRpcUrl attribute, so callers must set Url before any call, as SubmitException
    /// and VerifyCredentials do with the base URL plus "/rpc/xmlrpc".
    /// </summary>
    public class JiraService : XmlRpcClientProtocol
    {
      [XmlRpcMethod("jira1.login")]
      public string Login(string userName, string password)
      {
        return (string)Invoke("Login", new object[] { new { userName, password } });
      }
      public XmlRpcAsyncResult BeginLogin(string userName, string password, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("Login", new object[] { userName, password }, this, asyncCallback, asyncState);
      }
      public string EndLogin(XmlRpcAsyncResult asyncResult)
      {
        return (string)EndInvoke(asyncResult);
      }

      [XmlRpcMethod("jira1.getIssueTypes")]
      public XmlRpcStruct[] GetIssueTypes(string token)
      {
        return (XmlRpcStruct[])Invoke("GetIssueTypes", new object[] { new { token } });
      }
      public XmlRpcAsyncResult BeginGetIssueTypes(string token, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("GetIssueTypes", new object[] { token }, this, asyncCallback, asyncState);
      }
      public XmlRpcStruct[] EndGetIssueTypes(XmlRpcAsyncResult asyncResult)
      {
        return (XmlRpcStruct[])EndInvoke(asyncResult);
      }

      [XmlRpcMethod("jira1.getComponents")]
      public XmlRpcStruct[] GetComponents(string token, string projectKey)
      {
        return (XmlRpcStruct[])Invoke("GetComponents", new object[] { new { token, projectKey } });
      }
      public XmlRpcAsyncResult BeginGetComponents(string token, string projectKey, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("GetComponents", new object[] { token, projectKey }, this, asyncCallback, asyncState);
      }
      public XmlRpcStruct[] EndGetComponents(XmlRpcAsyncResult asyncResult)
      {
        return (XmlRpcStruct[])EndInvoke(asyncResult);
      }

      [XmlRpcMethod("jira1.getPriorities")]
      public XmlRpcStruct[] GetPriorities(string token)
      {
        return (XmlRpcStruct[])Invoke("GetPriorities", new object[] { new { token } });
      }
      public XmlRpcAsyncResult BeginGetPriorities(string token, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("GetPriorities", new object[] { token }, this, asyncCallback, asyncState);
      }
      public XmlRpcStruct[] EndGetPriorities(XmlRpcAsyncResult asyncResult)
      {
        return (XmlRpcStruct[])EndInvoke(asyncResult);
      }

      [XmlRpcMethod("jira1.createIssue")]
      public XmlRpcStruct CreateIssue(string token, XmlRpcStruct rIssueStruct)
      {
        return (XmlRpcStruct)Invoke("CreateIssue", new object[] { new { token, rIssueStruct } });
      }
      public XmlRpcAsyncResult BeginCreateIssue(string token, XmlRpcStruct rIssueStruct, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("CreateIssue", new object[] { token, rIssueStruct }, this, asyncCallback, asyncState);
      }
      public XmlRpcStruct EndCreateIssue(XmlRpcAsyncResult asyncResult)
      {
        return (XmlRpcStruct)EndInvoke(asyncResult);
      }

      [XmlRpcMethod("jira1.getIssue")]
      public XmlRpcStruct GetIssue(string token, string issueKey)
      {
        return (XmlRpcStruct)Invoke("GetIssue", new object[] { new { token, issueKey } });
      }
      public XmlRpcAsyncResult BeginGetIssue(string token, string issueKey, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("GetIssue", new object[] { token, issueKey }, this, asyncCallback, asyncState);
      }
      public XmlRpcStruct EndGetIssue(XmlRpcAsyncResult asyncResult)
      {
        return (XmlRpcStruct)EndInvoke(asyncResult);
      }

      /// <summary>
      /// Unlike the other JIRA methods, this one is mapped to a different remote prefix and takes a
      /// user name and password instead of a session token.
      /// </summary>
      [XmlRpcMethod("omeajira1.addIssueComment")]
      public void AddIssueComment(string userName, string password, string issueKey, string comment)
      {
        Invoke("AddIssueComment", new object[] { new { userName, password, issueKey, comment } });
      }
      public XmlRpcAsyncResult BeginAddIssueComment(string userName, string password, string issueKey, string comment, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("AddIssueComment", new object[] { userName, password, issueKey, comment }, this, asyncCallback, asyncState);
      }
      public void EndAddIssueComment(XmlRpcAsyncResult asyncResult)
      {
        EndInvoke(asyncResult);
      }

      [XmlRpcMethod("jira1.getUser")]
      public XmlRpcStruct GetUser(string token, string userName)
      {
        return (XmlRpcStruct)Invoke("getUser", new object[] { new { token, userName } });
      }
      public XmlRpcAsyncResult BeginGetUser(string token, string userName, AsyncCallback asyncCallback, object asyncState)
      {
        return (XmlRpcAsyncResult)BeginInvoke("GetUser", new object[] { token, userName }, this, asyncCallback, asyncState);
      }
      public XmlRpcStruct EndGetUser(XmlRpcAsyncResult asyncResult)
      {
        return (XmlRpcStruct)EndInvoke(asyncResult);
      }
    }

    /// <summary>
    /// One error occurrence posted to the error service. Each XmlRpcMember attribute gives the
    /// member name used on the wire.
    /// </summary>
    public struct ErrorStruct
    {
      [XmlRpcMember("error.notifier.id")]
      public string ErrorNotifierId;
      [XmlRpcMember("error.date")]
      public DateTime ErrorDate;
      [XmlRpcMember("error.os")]
      public string ErrorOs;
      [XmlRpcMember("error.action")]
      public string ErrorAction;
      [XmlRpcMember("error.description")]
      public string ErrorDescription;
    }

    /// <summary>
    /// Record that CheckException returns and PostError sends. SubmitException compares its hash
    /// with the local one to detect a duplicate.
    /// </summary>
    public struct ExceptionStruct
    {
      [XmlRpcMember("exception.hash.code")]
      public string ExceptionHash;
      [XmlRpcMember("exception.message")]
      public string ExceptionMessage;
      [XmlRpcMember("exception.date")]
      public DateTime ExceptionDate;
      [XmlRpcMember("exception.stack")]
      public string ExceptionStack;
      /// <summary>
      /// Holds the numeric part of the JIRA issue key. Zero means no linked issue, according to the
      /// foundExisting test.
      /// </summary>
      [XmlRpcMember("exception.itn.thread")]
      public int ExceptionItnThread;
      [XmlRpcMember("exception.build.number")]
      public string ExceptionBuildNumber;
      [XmlRpcMember("exception.product.code")]
      public string ExceptionProductCode;
      [XmlRpcMember("exception.scrambled")]
      public bool ExceptionScrambled;
    }

    #region ISSUE TRACKER

    /// <summary>
    /// The setter is public while the getter is private, so outside code can set this flag but not
    /// read it.
    /// </summary>
    public bool IsInternal { private get; set; }

    #endregion
  }
}
