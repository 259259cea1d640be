/*
 * Talks to an exception-analysis web service through an ExceptionHandlingService client bound to
 * the given URI, and turns its replies into ExceptionSubmissionResult values. SubmitExceptions
 * builds a RequestBody holding one Submit action with one parameter per exception, each tagged
 * with a fresh GUID. It wraps that body in a request element marked protocol 3.0, sends it with a
 * 30-second limit, and maps the returned issues back to exceptions through those GUIDs.
 * GetRegisterUri and VerifyCredentials each make a single call with their own limits. All methods
 * share one client object, so a proxy set by any call stays set for later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.Application.XmlRpc;
using JetBrains.UI.ExceptionReport.ExceptionAnalyzer.v3;
using JetBrains.UI.Application.ExceptionReport.Charisma;
using JetBrains.Util;
using Action = JetBrains.UI.ExceptionReport.ExceptionAnalyzer.v3.Action;

namespace JetBrains.UI.Application.ExceptionReport.ExceptionAnalyzer
{
  public class ExceptionAnalyzerConnector
  {
    private readonly Uri myExceptionAnalyzerUri;
    private readonly ExceptionHandlingService myService;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    /// <summary>
    /// Captures the text between the first and the last dollar sign; the match is greedy, so 'x $a$
    /// and $b$' yields 'a$ and $b'.
    /// </summary>
    private readonly Regex myServerSideErrorMessageMatcher;

    public ExceptionAnalyzerConnector(Uri exceptionAnalyzerUri, IApplicationDescriptor applicationDescriptor)
    {
      myExceptionAnalyzerUri = exceptionAnalyzerUri;
      myService = new ExceptionHandlingService { Url = myExceptionAnalyzerUri.ToString() };
      myApplicationDescriptor = applicationDescriptor;
      myServerSideErrorMessageMatcher = new Regex(@"\$(?<Message>.+)\$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
    }

    public string GetRegisterUri()
    {
      // Captured by the completion callback; a non-null value makes the method return null even
      // when a URI came back.
      Exception xmlRpcException = null;
      try
      {
        var uri = XmlRpcEx.AsyncExecuteTimeout(
          () => myService.BeginGetRegisterUri(myApplicationDescriptor.ProductName, null, null),
          ar =>
          {
            xmlRpcException = ar.Exception;
            return myService.EndGetRegisterUri(ar);
          }, JetFunc.False, TimeSpan.FromSeconds(30));
        return xmlRpcException == null ? uri : null;
      }
      catch (Exception ex)
      {
        // Any failure is logged without being shown, and the method returns null, the same as for
        // a server-side error.
        Logger.LogExceptionSilently(ex);
      }
      return null;
    }

    public void SubmitExceptions(ICollection<ExceptionData> exceptions, string description, 
      LoginInformation loginInformation, IWebProxy proxy, IProgressIndicator progressIndicator)
    {
      try
      {
        // Two steps: one advance after the server call and one after the results are gathered.
        progressIndicator.Start(2);
        if (proxy != null)
        {
          // Assigned to the shared client, so it also applies to later GetRegisterUri and
          // VerifyCredentials calls; a null proxy leaves whatever was set before.
          myService.Proxy = proxy;
        }
        progressIndicator.CurrentItemText = "Submitting exceptions";
        var productConfigurations = PlatformObsoleteStatics.HasInstance ? PlatformObsoleteStatics.Instance.TryGetComponent<ProductConfigurations>() : null;
        // The build description goes in front of each stack trace; configurations are looked up
        // only when the platform statics instance exists, and null is passed otherwise.
        var buildDescription = AddProductIdentityToLogs.FormatBuildDescription(myApplicationDescriptor, productConfigurations != null ? productConfigurations.Configurations : null);
        // Identifies the single Submit action, so its result can be found among
        // response.ActionResults.
        var actionGuid = Guid.NewGuid();
        // Maps each per-exception GUID string to its ExceptionData; it is filled as a side effect
        // while ToList builds Parameters, and read when issues come back.
        var exceptionMapping = new Dictionary<string, ExceptionData>();
        // Anonymous submissions send an empty user name and password; otherwise the password goes
        // through EncryptionUtil.Encrypt before it is placed in the request.
        var body = new RequestBody
                     {
                       Product = myApplicationDescriptor.ProductName,
                       ProductVersion = myApplicationDescriptor.ProductVersion.ToString(),
                       UserName = !loginInformation.SubmitAnonymously ? loginInformation.UserName : string.Empty,
                       Password = !loginInformation.SubmitAnonymously ? EncryptionUtil.Encrypt(loginInformation.Password) : string.Empty,
                       SubmitAnonymously = loginInformation.SubmitAnonymously,
                       Actions = new List<RequestAction>
                                   {
                                     new RequestAction
                                       {
                                         Type = ActionType.Submit,
                                         Guid = actionGuid.ToString(),
                                         Parameters = exceptions.Select(ex =>
                                           {
                                             var guid = Guid.NewGuid();
                                             // Each exception gets a fresh GUID, so Add never
                                             // meets a duplicate key, even if the collection holds
                                             // the same ExceptionData twice.
                                             exceptionMapping.Add(guid.ToString(), ex);
                                             // Summary, description and comment all pass through
                                             // StripInvalidXmlSymbols, so the serializer never
                                             // sees characters that XML 1.0 forbids; a null
                                             // description becomes an empty comment.
                                             return (RequestParameter) new ExceptionParameterWithComment
                                                                         {
                                                                           Guid = guid.ToString(),
                                                                           Summary = StripInvalidXmlSymbols(ex.Summary.ToCharArray()),
                                                                           Description = StripInvalidXmlSymbols((buildDescription + Environment.NewLine + ex.FullStacktrace).ToCharArray()),
                                                                           Comment = StripInvalidXmlSymbols((description ?? "").Trim().ToCharArray())
                                                                         };
                                           }).ToList()
                                       }
                                   }
                     };
        var serializer = new XmlSerializer(typeof(RequestBody));
        var sb = new StringBuilder();
        // Fragment conformance lets the serializer's output sit inside hand-written elements,
        // giving a request element with protocol 3.0 that wraps a body element holding the
        // serialized RequestBody.
        using (var memStream = XmlWriter.Create(sb, new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment }))
        {
          memStream.WriteStartElement("request");
          memStream.WriteAttributeString("protocol", "3.0");

          memStream.WriteStartElement("body");
          serializer.Serialize(memStream, body);
          memStream.WriteEndElement();

          memStream.WriteEndElement();
        }

        Exception xmlRpcException = null;
        // Unlike GetRegisterUri, this call uses the progress indicator's cancellation as the
        // cancel check; a null result marks every exception as a connection problem.
        var result = XmlRpcEx.AsyncExecuteTimeout(
          () => myService.BeginHandleException(sb.ToString(), null, null),
          ar =>
          {
            xmlRpcException = ar.Exception;
            return myService.EndHandleException(ar);
          }, () => progressIndicator.IsCanceled, TimeSpan.FromSeconds(30));
        progressIndicator.Advance();
        progressIndicator.CurrentItemText = "Gathering results";
        // In each failure branch below, every exception receives the same result.
        if (result == null)
        {
          exceptions.ForEach(ex => ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateConnectionProblem("Could not connect to the server"));
          progressIndicator.Advance();
          return;
        }
        if (xmlRpcException != null)
        {
          exceptions.ForEach(ex => ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateConnectionProblem(xmlRpcException.Message));
          progressIndicator.Advance();
          return;
        }
        // XmlResolver is null, so no external entities or DTDs are fetched while the reply is
        // parsed.
        var document = new XmlDocument { XmlResolver = null };
        document.LoadXml(result);
        // An error element at this path fails every exception with one generic message.
        var errorNode = document.SelectSingleNode("/body/result/error");
        if (errorNode != null)
        {
          exceptions.ForEach(ex => ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateContentProblem("There was a problem on the server side"));
          progressIndicator.Advance();
          return;
        }
        // The ResponseBody is deserialized from this element's inner XML, so its content must be
        // the serialized ResponseBody root.
        var bodyNode = document.SelectSingleNode("/result/body");
        if (bodyNode == null)
        {
          exceptions.ForEach(ex => ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateContentProblem("Missing body element"));
          return;
        }
        var responseSerializer = new XmlSerializer(typeof (ResponseBody));
        var response = (ResponseBody) responseSerializer.Deserialize(new StringReader(bodyNode.InnerXml));
        // Top-level errors fail the whole batch, with all their messages joined by RenderErrors.
        if (response.Errors.Count > 0)
        {
          exceptions.ForEach(ex => ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateContentProblem(RenderErrors(response.Errors)));
          return;
        }
        // Only the action whose GUID matches the one sent counts; if none matches, no exception
        // receives a result in this block.
        var actionResult = response.ActionResults.FirstOrDefault(ar => ar.Guid == actionGuid.ToString());
        if (actionResult != null)
        {
          if (actionResult.Errors.Count > 0)
          {
            // Action errors use only the first message, and any issues listed for the same action
            // then overwrite this result for the exceptions they name.
            exceptions.ForEach(ex => ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateContentProblem(actionResult.Errors[0]));
          }
          foreach (var issue in actionResult.Issues.WhereNotNull())
          {
            // Issues with a GUID that was not sent are ignored; exceptions without a matching
            // issue keep whatever value they had before.
            if (exceptionMapping.ContainsKey(issue.Guid))
            {
              var ex = exceptionMapping[issue.Guid];
              var message = GetMessage(response, actionResult.Actions, issue.Key);
              ex.ServerActionProperty.Value = ExceptionSubmissionResult.CreateSuccess(issue.Key, message,
                                                                                      ExceptionSubmissionAction.Unspecified,
                                                                                      new Uri(issue.Url));
            }
          }
        }
        progressIndicator.Advance();
      }
      catch (Exception e)
      {
        // Any exception thrown above, including XML parse and deserialization errors, marks every
        // exception as a content problem; text between dollar signs in the message is preferred,
        // as ExtractErrorMessage describes.
        exceptions.ForEach(exception => exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateContentProblem(ExtractErrorMessage(e)));
      }
    }

    /// <summary>
    /// With no actions the text is 'Created issue KEY'; otherwise it joins the Text of every action
    /// except MatchedExistingException ones, so texts 'A' and 'B' give 'AB'. If response.Info holds
    /// a fixed element whose key attribute equals the key, the result is '#' plus that element's
    /// trimmed inner text instead.
    /// </summary>
    private static string GetMessage(ResponseBody response, ICollection<Action> actions, string key)
    {
      var message = actions.Count == 0
                      ? string.Format("Created issue {0}", key)
                      : actions.
                          Where(a => a.Code != ActionCodes.MatchedExistingException).
                          AggregateString((builder, action) => builder.Append(action.Text));
      if (string.IsNullOrEmpty(response.Info))
        return message;

      var feedbackMatcher = new XmlDocument { XmlResolver = null };
      feedbackMatcher.LoadXml(response.Info);
      var fixedVersionNode = feedbackMatcher.SelectSingleNode(string.Format("/info/fixed[@key='{0}']", key));
      if (fixedVersionNode != null && fixedVersionNode.Attributes != null)
      {
        return "#" + fixedVersionNode.InnerText.Trim();
      }
      return message;
    }

    /// <summary>
    /// Sends the user name and the encrypted password with a 10-second limit and no cancellation,
    /// then parses the reply text as an enum name.
    /// </summary>
    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      if (proxy != null)
      {
        myService.Proxy = proxy;
      }
      try
      {
        var result = XmlRpcEx.AsyncExecuteTimeout(
          () => myService.BeginVerifyCredentials(loginInformation.UserName, EncryptionUtil.Encrypt(loginInformation.Password), null, null), 
          res => 
          {
            return myService.EndVerifyCredentials(res);
          }, () => false, TimeSpan.FromSeconds(10));
        // A null or empty reply counts as OtherProblem.
        if (string.IsNullOrEmpty(result))
        {
          return CredentialsVerificationResult.OtherProblem;
        }
        // The server's reply must be the exact name of a CredentialsVerificationResult member;
        // anything else throws and ends up as OtherProblem.
        return (CredentialsVerificationResult) Enum.Parse(typeof (CredentialsVerificationResult), result);
      }
      catch (Exception ex)
      {
        // Call failures and parse failures are both logged silently and fall through to
        // OtherProblem.
        Logger.LogExceptionSilently(ex);
      }
      return CredentialsVerificationResult.OtherProblem;
    }

    /// <summary>
    /// Returns the whole message when it has no dollar-delimited part; for example, 'Fault: $Bad
    /// login$' yields 'Bad login'.
    /// </summary>
    private string ExtractErrorMessage(Exception ex)
    {
      var match = myServerSideErrorMessageMatcher.Match(ex.Message);
      if (!match.Success)
      {
        return ex.Message;
      }
      return match.Groups["Message"].Value;
    }

    /// <summary>
    /// Gives a header line followed by one line per error, each ending in Environment.NewLine; with
    /// no errors, only the header remains.
    /// </summary>
    private static string RenderErrors(IEnumerable<string> errors)
    {
      var sb = new StringBuilder();
      sb.AppendLine("There were errors:");
      foreach (var error in errors)
      {
        sb.AppendLine(error);
      }
      return sb.ToString();
    }
    
    /// <summary>
    /// Keeps tab, newline, carriage return, and chars from space to U+D7FF and from U+E000 to
    /// U+FFFD; U+0001 or U+FFFE is dropped. Surrogate halves fall outside the kept ranges, so
    /// characters beyond U+FFFF are removed as well.
    /// </summary>
    private static string StripInvalidXmlSymbols(char[] @in)
    {
      var sb = new StringBuilder();
      foreach (var ch in @in.Where(ch => ch == '\t' || ch == '\n' || ch == '\r' || ch >= ' ' && ch <= 0xD7FF || ch >= 0xE000 && ch <= 0xFFFD || ch >= 0x10000 && ch <= 0x10FFFF))
      {
        sb.Append(ch);
      }
      return sb.ToString();
    }
    
  }
}
