/*
 * Runs exception-report code against an XML-RPC server that listens on a free loopback port. The
 * server records each request body and answers it with a function the test supplies. A test points
 * a ReportingProduct's tracker, or an ExceptionAnalyzerConnector, at the server's Url and makes
 * one call. It then reads the recorded call with MethodName and StringParams and checks what the
 * code did with the answer. The report-form test works the modal form from a WinForms timer, so
 * the form must already be shown when the timer ticks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Application.ExceptionReport;
using JetBrains.UI.Application.ExceptionReport.ExceptionAnalyzer;
using JetBrains.UI.ExceptionReport;
using JetBrains.UI.PopupMenu;
using JetBrains.Util;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The exception report form and the XML-RPC calls of the exception-analyzer tracker, against an XML-RPC server
  /// the tests run on this machine.
  /// </summary>
  public class ExceptionReportTests
  {
    /// <summary>
    /// The service shows the report form for a reported exception, with the product's tracker and the stored login;
    /// what the form holds is submitted to that tracker as the form's Submit does. (The Submit button runs the
    /// submission under the shell's modal task executor, whose invisible Win32 layered modality window and
    /// dispatcher-driven start Mono's WinForms cannot give, so the test hands the form's state to the tracker itself.)
    /// </summary>
    [Fact]
    public void ReportFormShowsTheExceptionAndItsReportReachesTheTracker()
    {
      // The server answers every handleException with one issue per reported exception, so one
      // report yields issue EA-1.
      using (var server = new LocalXmlRpcServer(AnswerHandleException))
      {
        var product = new ReportingProduct(new Uri(server.Url));
        var shown = new List<string>();
        ExceptionData data = null;
        bool closed = false;
        ExceptionDispatchInfo failure = null;
        TestProduct.InProduct(container =>
        {
          var threading = container.GetComponent<IThreading>();
          var service = new SubmitToTrackerExceptionReportService(container.GetComponent<IApplicationDescriptor>(), threading, threading.ReentrancyGuard, null,
            container.GetComponent<OpensUri>(), container.GetComponent<WebProxySettingsReader>(), container.GetComponent<JetPopupMenus>(),
            container.GetComponent<ExceptionReportingIconSet>());
          // The stored login is what the form shows as the submitter and what the tracker call
          // carries, with its password encrypted.
          service.LoginInformation.Value = new LoginInformation { UserName = "tester", Password = "secret" };
          data = new ExceptionData(EternalLifetime.Instance, Thrown("The widget fell over"));

          // Works the modal form as a user would: reads what it shows, types a description, then the form's report
          // goes to the form's tracker and the form is closed with its close button ("Do Not Submit", "Close" once the
          // tracker has answered).
          var timer = new System.Windows.Forms.Timer { Interval = 200 };
          // Runs on the message loop of the modal form, returning until the form is visible, then
          // stops the timer so the body runs only once.
          timer.Tick += delegate
          {
            var form = Application.OpenForms.OfType<ExceptionSubmitForm>().FirstOrDefault();
            if (form == null || !form.Visible) return;
            timer.Stop();
            try
            {
              shown.AddRange(TestWindows.AllControls(form).OfType<Label>().Select(label => label.Text));
              var description = TestWindows.AllControls(form).OfType<TextBox>().First(box => box.Multiline);
              description.Text = "I pressed the widget button";
              // Hands the tracker the form's exception, its login and the typed description, as
              // Submit would.
              form.IssueTrackerProperty.Value.SubmitException(form.Exception, form.LoginInformationProperty.Value, description.Text, null, form, NullProgressIndicator.Instance);
            }
            catch (Exception e)
            {
              // Captured and rethrown after the product has stopped, keeping the original stack
              // trace.
              failure = ExceptionDispatchInfo.Capture(e);
            }
            ((Button) form.CancelButton).PerformClick();
            // Set even after a failure, so "not shown" and "failed" stay distinguishable after the
            // run.
            closed = true;
          };
          timer.Start();
          service.RequireAction(data);
        }, product, () => !closed);

        Assert.True(closed, "the report form was not shown");
        if (failure != null)
          failure.Throw();
        Assert.Contains("The widget fell over", shown);
        Assert.Contains(shown, text => text.StartsWith("The issue will be submitted by tester."));

        // Single also asserts that exactly one request reached the server.
        var call = server.Requests.Single();
        Assert.Equal("EAService.handleException", MethodName(call));
        var report = new XmlDocument();
        report.LoadXml(StringParams(call).Single());
        Assert.Equal("ReportTests", report.SelectSingleNode("//RequestBody/Product").InnerText);
        Assert.Equal("tester", report.SelectSingleNode("//RequestBody/UserName").InnerText);
        // The password travels encrypted, so the expected text is the encryption of the same plain
        // password.
        Assert.Equal(EncryptionUtil.Encrypt("secret"), report.SelectSingleNode("//RequestBody/Password").InnerText);
        Assert.Contains("The widget fell over", report.SelectSingleNode("//Parameters/RequestParameter/Summary").InnerText);
        // The description carries the stack trace, and that trace names the Thrown method that
        // raised the exception.
        Assert.Contains("Thrown", report.SelectSingleNode("//Parameters/RequestParameter/Description").InnerText);
        Assert.Equal("I pressed the widget button", report.SelectSingleNode("//Parameters/RequestParameter/Comment").InnerText);

        Assert.Equal(ExceptionSubmissionStatus.Success, data.ServerActionProperty.Value.Status);
        Assert.Equal("EA-1", data.ServerActionProperty.Value.IssueId);
      }
    }

    [Fact]
    public void CallIsEncodedAsMethodCallWithStringParamsAndItsValueIsRead()
    {
      // Gives the same answer whatever the request, so the test checks only the encoding and the
      // reading of a value.
      using (var server = new LocalXmlRpcServer(body => Response("<string>UserNameProblem</string>")))
      {
        var connector = new ExceptionAnalyzerConnector(new Uri(server.Url), new ReportingProduct(new Uri(server.Url)));

        // A user name with <, & and quotes makes escaping matter: StringParams decodes the text,
        // so equality with the raw name shows it survived encoding.
        var result = connector.VerifyCredentials(new LoginInformation { UserName = "a<b & \"c\"", Password = "pw" }, null);

        Assert.Equal(CredentialsVerificationResult.UserNameProblem, result);
        var call = server.Requests.Single();
        Assert.Equal("EAService.verifyCredentials", MethodName(call));
        Assert.Equal(new[] { "a<b & \"c\"", EncryptionUtil.Encrypt("pw") }, StringParams(call));
      }
    }

    [Fact]
    public void FaultBecomesTheReportsProblemWithTheServersMessage()
    {
      // The fault carries code 4 and a string in which the message sits between dollar signs; the
      // test expects only that inner text on the report.
      using (var server = new LocalXmlRpcServer(body => Fault(4, "java.lang.RuntimeException: $Unknown product$ at server")))
      {
        var connector = new ExceptionAnalyzerConnector(new Uri(server.Url), new ReportingProduct(new Uri(server.Url)));
        var data = new ExceptionData(EternalLifetime.Instance, Thrown("boom"));

        // The fault does not reach the caller; it ends up as the status and message of the
        // report's server action.
        connector.SubmitExceptions(new[] { data }, "", new LoginInformation { UserName = "u", Password = "p" }, null, NullProgressIndicator.Instance);

        Assert.Equal("EAService.handleException", MethodName(server.Requests.Single()));
        Assert.Equal(ExceptionSubmissionStatus.ContentProblem, data.ServerActionProperty.Value.Status);
        Assert.Equal("Unknown product", data.ServerActionProperty.Value.Message);
      }
    }

    /// <summary>
    /// The tracker's answer to a report: one issue per reported exception, under the submit action's guid.
    /// </summary>
    private static string AnswerHandleException(string body)
    {
      // Reads the report XML sent as the call's single string parameter.
      var request = new XmlDocument();
      request.LoadXml(StringParams(body).Single());
      var action = request.SelectSingleNode("//RequestBody/Actions/RequestAction");
      var issues = new StringBuilder();
      var n = 0;
      foreach (XmlNode parameter in action.SelectNodes("Parameters/RequestParameter"))
      {
        n++;
        // Keys count from 1 in parameter order, each issue with its parameter's Guid: two
        // parameters give EA-1 and EA-2.
        issues.AppendFormat("<Issue><Key>EA-{0}</Key><Url>http://tracker.local/EA-{0}</Url><Guid>{1}</Guid></Issue>", n, parameter.SelectSingleNode("Guid").InnerText);
      }
      var result = string.Format("<result><body><ResponseBody><ActionResults><ActionResult><Guid>{0}</Guid><Issues>{1}</Issues><Errors/><Actions/></ActionResult></ActionResults><Errors/></ResponseBody></body></result>",
        action.SelectSingleNode("Guid").InnerText, issues);
      // The result XML goes back as text inside a string value, so it is escaped; the client reads
      // it back unescaped.
      return Response("<string>" + SecurityElement.Escape(result) + "</string>");
    }

    private static string Response(string value)
    {
      // Wraps one value in a successful methodResponse; the caller passes an already typed value
      // such as <string>…</string>.
      return "<?xml version=\"1.0\"?><methodResponse><params><param><value>" + value + "</value></param></params></methodResponse>";
    }

    private static string Fault(int code, string message)
    {
      // A standard XML-RPC fault: a struct with an int faultCode and an escaped string
      // faultString.
      return "<?xml version=\"1.0\"?><methodResponse><fault><value><struct>" +
             "<member><name>faultCode</name><value><int>" + code + "</int></value></member>" +
             "<member><name>faultString</name><value><string>" + SecurityElement.Escape(message) + "</string></value></member>" +
             "</struct></value></fault></methodResponse>";
    }

    private static string MethodName(string call)
    {
      var document = new XmlDocument();
      document.LoadXml(call);
      return document.SelectSingleNode("/methodCall/methodName").InnerText;
    }

    private static string[] StringParams(string call)
    {
      var document = new XmlDocument();
      document.LoadXml(call);
      // Only parameters typed as string are returned, in call order, with XML escapes already
      // decoded by InnerText.
      return document.SelectNodes("/methodCall/params/param/value/string").Cast<XmlNode>().Select(node => node.InnerText).ToArray();
    }

    private static Exception Thrown(string message)
    {
      // Throwing and catching gives the exception a stack trace, which the report's description
      // carries.
      try
      {
        throw new InvalidOperationException(message);
      }
      catch (Exception ex)
      {
        return ex;
      }
    }

    /// <summary>
    /// The test product with an exception-analyzer tracker at a given address.
    /// </summary>
    private class ReportingProduct : ApplicationDescriptorLite
    {
      private readonly Uri myTrackerUri;

      public ReportingProduct(Uri trackerUri)
        : base("ReportTests", typeof(TestProduct).Assembly, "UI.Tests.AllAssemblies.xml")
      {
        myTrackerUri = trackerUri;
      }

      public override IIssueTracker IssueTracker
      {
        // Each read builds a new tracker for this product at the given address.
        get { return new ExceptionAnalyzerTracker(myTrackerUri, this); }
      }
    }

    /// <summary>
    /// An HTTP server on this machine that records each request body and answers it with the given function.
    /// </summary>
    private sealed class LocalXmlRpcServer : IDisposable
    {
      private readonly HttpListener myListener = new HttpListener();
      private readonly Thread myThread;
      public readonly List<string> Requests = new List<string>();
      public readonly string Url;

      public LocalXmlRpcServer(Func<string, string> answer)
      {
        // Binding port 0 lets the system pick a free port; the probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in a slash.
        Url = "http://127.0.0.1:" + port + "/xmlrpc/";
        myListener.Prefixes.Add(Url);
        myListener.Start();
        myThread = new Thread(() =>
        {
          // Serves one request at a time until GetContext throws.
          while (true)
          {
            HttpListenerContext context;
            try
            {
              context = myListener.GetContext();
            }
            catch (Exception)
            {
              return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
              body = reader.ReadToEnd();
            // Locked because this background thread fills the list while test code reads it.
            lock (Requests)
              Requests.Add(body);
            var bytes = Encoding.UTF8.GetBytes(answer(body));
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
          }
        }) { IsBackground = true };
        myThread.Start();
      }

      public void Dispose()
      {
        // Closing the listener makes a waiting GetContext throw, which ends the server loop.
        myListener.Close();
      }
    }
  }
}
