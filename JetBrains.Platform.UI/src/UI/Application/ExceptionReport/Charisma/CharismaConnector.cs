/*
 * Submits an exception report to an issue tracker over HTTP and checks tracker credentials.
 * SubmitException logs in with a form POST and reuses the login response's cookies on later
 * requests. In internal mode it first asks an XML-RPC service for a matching existing issue: a
 * match gets a comment, and otherwise a new issue is created. Every tracker call goes through
 * SendRequest, which posts form fields written by WriteRequestKeys and returns the response with
 * its decoded body. Outcomes are reported by setting the exception's ServerActionProperty, not by
 * a return value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Text;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.Util;
using JetBrains.Application.XmlRpc;

namespace JetBrains.UI.Application.ExceptionReport.Charisma
{

  /// <summary>
  /// Allows submitting exceptions to Charisma bug tracker
  /// </summary>
  public class CharismaConnector
  {
    private readonly Uri myServerBaseUrl;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly string myProjectName;
    private readonly string mySubmitSubsystem;

    private readonly Uri myLogin;
    private readonly Uri myIssue;
    /// <summary>
    /// Prefix for the links shown to the user. The issue id is appended by string concatenation,
    /// not by URI resolution.
    /// </summary>
    private readonly Uri myGotoIssue;

    private readonly Uri myCharismaRegister;


    public Uri RegisterUri
    {
      get
      {
        return myCharismaRegister;
      }
    }

    /// <summary>
    /// Only server, projectName and submitSubsystem are null-checked. submitSubsystem may still be
    /// empty, and then the subsystem field is simply left out of new issues.
    /// </summary>
    public CharismaConnector(IApplicationDescriptor applicationDescriptor, [NotNull] Uri server, [NotNull] string projectName, [NotNull] string submitSubsystem)
    {
      if (server == null)
      {
        throw new ArgumentNullException("server");
      }

      if (projectName == null)
      {
        throw new ArgumentNullException("projectName");
      }

      if (submitSubsystem == null)
      {
        throw new ArgumentNullException("submitSubsystem");
      }

      myApplicationDescriptor = applicationDescriptor;
      myServerBaseUrl = server;
      mySubmitSubsystem = submitSubsystem;

      // Paths resolve against the base by standard URI rules. A base path "/tracker/" gives
      // "/tracker/rest/user/login", while "/tracker" without the trailing slash gives
      // "/rest/user/login".
      myLogin = new Uri(myServerBaseUrl, "rest/user/login");
      myIssue = new Uri(myServerBaseUrl, "rest/issue/");
      myGotoIssue = new Uri(myServerBaseUrl, "issue/");

      myCharismaRegister = new Uri(myServerBaseUrl, "registerUserForm");

      myProjectName = projectName;
    }

    /// <summary>
    /// Progress has three steps in internal mode (login, duplicate search, comment or submit) and
    /// two otherwise. Login failures set the result and return. Errors from the comment or
    /// new-issue requests propagate to the caller.
    /// </summary>
    public void SubmitException(ExceptionData exception, LoginInformation loginInformation, string description, IWebProxy proxy, IProgressIndicator progressIndicator, bool isInternalMode)
    {
      progressIndicator.Start(isInternalMode ? 3 : 2);

      progressIndicator.CurrentItemText = "Logging in";
      var form = new[] { Pair.Of("login", loginInformation.UserName), Pair.Of("password", loginInformation.Password) };
      Pair<HttpWebResponse, string> unauthenticatedResponce;
      try
      {
        unauthenticatedResponce = SendRequest(myLogin, proxy, EmptyList<Cookie>.InstanceList, form, EmptyList<Pair<HttpRequestHeader, string>>.InstanceList);
        CheckLogin(unauthenticatedResponce);
      }
      catch (ApplicationException ex)
      {
        // An ApplicationException comes from CheckLogin or from SendRequest on a non-200 status,
        // so it counts as a login problem. Anything else, such as a network failure, falls to the
        // connection-problem branch below.
        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateLoginProblem(ExceptionRenderer.RenderException(ex).Message);
        return;
      }
      catch (Exception ex)
      {
        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateConnectionProblem(ExceptionRenderer.RenderException(ex).Message);
        return;
      }

      progressIndicator.Advance();

      // The login response's Set-Cookie value is sent back verbatim as a Cookie header on each
      // later request, alongside the parsed cookies handed to SendRequest.
      var authenticationHeaders = new[] { Pair.Of(HttpRequestHeader.Cookie, unauthenticatedResponce.First.Headers[HttpResponseHeader.SetCookie]) };

      var hasDuplicates = false;
      var duplictingChat = string.Empty;

      if(isInternalMode)
      {
        // Checking dupplicates
        progressIndicator.CurrentItemText = "Looking for similar exceptions";

        var proxyService = new ExceptionHandlingService() { XmlEncoding = Encoding.GetEncoding("ISO-8859-1") };

        if (proxy != null)
        {
          proxyService.Proxy = proxy;
        }

        var serverUrl = myServerBaseUrl.ToString();

        var requestBuilder = new StringBuilder();

        requestBuilder.AppendLine("<request protocol=\"1.0\">");
        
        requestBuilder.AppendLine("<product>{0}</product>".FormatEx(myApplicationDescriptor.ProductName));
        requestBuilder.AppendLine("<product_version>{0}</product_version>".FormatEx(myApplicationDescriptor.ProductVersion));
        // Drops one trailing slash, so a base path "/tracker/" is sent as "/tracker".
        requestBuilder.AppendLine("<tracker_base_url>{0}</tracker_base_url>".FormatEx(serverUrl.EndsWith("/") ? serverUrl.Substring(0, serverUrl.Length - 1) : serverUrl));
        requestBuilder.AppendLine("<tracker_project>{0}</tracker_project>".FormatEx(myProjectName));
        
        requestBuilder.AppendLine("<parameters>");
        // The ampersand is escaped first so the entities produced by the later replacements are
        // not escaped again. For example, "a<b & c" becomes "a&lt;b &amp; c".
        requestBuilder.AppendLine("<summary>{0}</summary>".FormatEx(exception.Summary.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;")));
        // The text is the trimmed description, a newline, then the full stack trace. A null
        // description contributes an empty first line.
        requestBuilder.AppendLine("<text>{0}</text>".FormatEx(((description ?? "").Trim() + Environment.NewLine + exception.FullStacktrace).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;")));
        requestBuilder.AppendLine("</parameters>");

        requestBuilder.AppendLine("</request>");

        try
        {
          // Waits up to 30 seconds and stops early if the progress indicator is cancelled. A null
          // result just skips the parse.
          var sendingResult = 
            XmlRpcEx.AsyncExecuteTimeout<string>(
              () => proxyService.BeginHandleException(requestBuilder.ToString(), null, null),
              ar => proxyService.EndHandleException(ar),
              () => progressIndicator.IsCanceled,
              TimeSpan.FromSeconds(30));

          if (sendingResult != null)
          {
            // With no XmlResolver, parsing the reply fetches no external resources.
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(sendingResult);

            // Expects a reply shaped as body/result with protocol 1.0. Only the first duplicate
            // child is used, and its inner text is the id of the issue to comment on. Any failure
            // here, including a reply without this node, is logged and ignored, so the report goes
            // on as a new issue.
            var resultElement = doc.SelectSingleNode("/body/result[@protocol='1.0']");

            var duplicates = resultElement.SelectNodes("./duplicate");

            if (duplicates != null && duplicates.Count > 0)
            {
              hasDuplicates = true;
              duplictingChat = duplicates[0].InnerText;
            }
          }
        }
        catch (Exception e)
        {
          // ignore dupplication checks-related errors
          Logger.LogExceptionSilently(e);
        }

        progressIndicator.Advance();
      }

      // Reached only when the search produced a non-empty id. The report then becomes a comment on
      // that issue instead of a new one.
      if (isInternalMode && hasDuplicates && !string.IsNullOrEmpty(duplictingChat))
      {
        var commentUri = new Uri(myServerBaseUrl, "rest/issue/execute/" + duplictingChat);

        // Unlike the new-issue description, the comment text starts with the summary line, then
        // the trimmed description and the stack trace.
        var commentForm = new[] { Pair.Of("comment", exception.Summary + Environment.NewLine + (description ?? "").Trim() + Environment.NewLine + exception.FullStacktrace) };

        progressIndicator.CurrentItemText = "Adding comment";
        var commentResult = SendRequest(commentUri, proxy, unauthenticatedResponce.First.Cookies.Cast<Cookie>(), commentForm, authenticationHeaders);
        Logger.LogMessage("Commenting issue returned: {0}", commentResult.Second);

        progressIndicator.Advance();

        // On status 200 the result links to the existing issue as myGotoIssue followed by the id.
        if(commentResult.First.StatusCode == HttpStatusCode.OK)
        {
          exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateSuccess(duplictingChat, "Added comment to {0}".FormatEx(duplictingChat), ExceptionSubmissionAction.Comment, new Uri(myGotoIssue + duplictingChat));
          return;
        }

        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateConnectionProblem("Failed to post issue");
        return;
      }

      // The product version formatted with two fields. It is added as affectsVersion only when not
      // null.
      var version = myApplicationDescriptor.ProductVersion.ToString(2);

      var keys = new List<Pair<string, string>>
                   {
                     Pair.Of("project", myProjectName),
                     Pair.Of("summary", exception.Summary),
                     Pair.Of("description", (description ?? "").Trim() + Environment.NewLine + exception.FullStacktrace),
                     Pair.Of("type", "exception")
                   };

      if (version != null)
        keys.Add(Pair.Of("affectsVersion", version));

      // An empty subsystem, which the constructor allows, sends no subsystem field.
      if (!string.IsNullOrEmpty(mySubmitSubsystem))
        keys.Add(Pair.Of("subsystem", mySubmitSubsystem));

      progressIndicator.CurrentItemText = "Submitting issue";

      var responce = SendRequest(myIssue, proxy, unauthenticatedResponce.First.Cookies.Cast<Cookie>(), keys, authenticationHeaders);
      Logger.LogMessage("Submition returned: {0}", responce.Second);
      progressIndicator.Advance();

      var doc2 = new XmlDocument { XmlResolver = null };
      doc2.LoadXml(responce.Second);
      // The new issue's id is read from the text of an id child element, or failing that from an
      // id attribute on the issue element. If neither is present, the post is reported as failed.
      var nodeForTest = doc2.SelectSingleNode("issue/id/text()") ?? doc2.SelectSingleNode("issue/@id");
      if (nodeForTest == null)
      {
        exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateConnectionProblem("Failed to post issue");
        return;
      }
      exception.ServerActionProperty.Value = ExceptionSubmissionResult.CreateSuccess(nodeForTest.Value, "Created issue {0}".FormatEx(nodeForTest.Value), ExceptionSubmissionAction.NewIssue,
                                                                                     new Uri(myGotoIssue + nodeForTest.Value));
    }

    /// <summary>
    /// Any exception during the login request or its check, network error and rejection alike,
    /// yields OtherProblem. Ok comes back only when CheckLogin accepts the reply.
    /// </summary>
    public CredentialsVerificationResult VerifyCredentials(LoginInformation loginInformation, IWebProxy proxy)
    {
      var form = new[] { Pair.Of("login", loginInformation.UserName), Pair.Of("password", loginInformation.Password) };
      try
      {
        var responce = SendRequest(myLogin, proxy, EmptyArray<Cookie>.Instance, form, EmptyArray<Pair<HttpRequestHeader, string>>.Instance);
        CheckLogin(responce);
      }
      catch
      {
        return CredentialsVerificationResult.OtherProblem;
      }

      return CredentialsVerificationResult.Ok;
    }

    /// <summary>
    /// Accepts a reply only if it does not start with "&lt;error&gt;" and, compared in lower case,
    /// contains both "&lt;login&gt;" and "ok". Otherwise it throws ApplicationException, which
    /// SubmitException treats as a login problem.
    /// </summary>
    private static void CheckLogin(Pair<HttpWebResponse, string> responce)
    {
      Logger.LogMessage("Login atempt returned: {0}", responce);

      if (responce.Second.StartsWith("<error>"))
        throw new ApplicationException("Charisma login error: " + responce.Second.Substring("<error>".Length, responce.Second.Length - "<error></error>".Length).QuoteIfNeeded());
      if (!responce.Second.ToLower().Contains("<login>") || !responce.Second.ToLower().Contains("ok"))
        throw new ApplicationException("Unknown login exception: " + responce.Second);
    }

    /// <summary>
    /// Posts the pairs as a UTF-8 form body and returns the response together with its full body
    /// text. It uses 30-second request and read/write timeouts, no caching and no keep-alive.
    /// </summary>
    static Pair<HttpWebResponse, string> SendRequest(Uri uri, IWebProxy proxy, IEnumerable<Cookie> cookies, IEnumerable<Pair<string, string>> pairs, IEnumerable<Pair<HttpRequestHeader, string>> headers)
    {
      var req = (HttpWebRequest)WebRequest.Create(uri);
      req.AllowAutoRedirect = true;
      req.KeepAlive = false;
      req.ReadWriteTimeout = 30*1000;
      req.SendChunked = false;
      req.UserAgent = "JetBrains .NET Platform";
      var requestEncoding = Encoding.UTF8;
      // Each caller-supplied header is added, plus a Content-Encoding header naming the UTF-8
      // encoding.
      headers.Concat(Pair.Of(HttpRequestHeader.ContentEncoding, requestEncoding.WebName)).ForEach(x => req.Headers.Add(x.First, x.Second));
      cookies.ForEach(x => req.CookieContainer.Add(x));
      req.AuthenticationLevel = AuthenticationLevel.None;
      req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
      req.Method = "POST";
      req.Timeout = 30*1000;
      req.ContentType = "application/x-www-form-urlencoded";

      if (proxy != null)
        req.Proxy = proxy;

      // The body has to be written before GetResponse, which sends the request.
      WriteRequestKeys(req, requestEncoding, pairs);

      var responce = (HttpWebResponse)req.GetResponse();
      // GetResponse itself throws WebException for error statuses. This check also turns any other
      // non-200 code into an ApplicationException.
      if (responce.StatusCode != HttpStatusCode.OK)
        throw new ApplicationException("Failed to login to tracker. Status code " + responce.StatusCode + " " + responce.StatusDescription);
      string responceText;
      // Decodes with the charset the server declares, falling back to UTF-8 when none is given.
      using (var stream = new StreamReader(responce.GetResponseStream(), responce.CharacterSet != null ? Encoding.GetEncoding(responce.CharacterSet) : Encoding.UTF8))
        responceText = stream.ReadToEnd();
      return Pair.Of(responce, responceText);
    }

    /// <summary>
    /// Writes "key=value" pairs joined by "&amp;". Only values are URL-encoded with the given
    /// encoding; keys are written as they are. With no pairs, an empty body is still written to the
    /// request stream.
    /// </summary>
    private static void WriteRequestKeys(WebRequest req, Encoding requestEncoding, IEnumerable<Pair<string, string>> pairs)
    {
      TextWriter bodyWriter = new StringWriter();
      var first = true;
      foreach (var pair in pairs)
      {
        if (!first)
          bodyWriter.Write("&");
        else
          first = false;
        bodyWriter.Write("{0}={1}", pair.First, UrlUtil.Encode(pair.Second, requestEncoding));
      }
      bodyWriter.Flush();

      using (var reqStream = req.GetRequestStream())
      {
        var bytes = requestEncoding.GetBytes(bodyWriter.ToString());
        reqStream.Write(bytes, 0, bytes.Length);
      }
    }
  }
}
