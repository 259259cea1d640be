using System;
using System.Collections;
using System.Text;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// The flow a logger writes in; null for the main flow of the build step.
  /// </summary>
  public interface ICurrentFlow
  {
    string FlowId { get; }
  }

  /// <summary>
  /// The flow the agent runs this build step in, from the environment variable
  /// <see cref="FLOW_ID_VARIABLE"/>; null when it is not set.
  /// </summary>
  [ComponentImplementation]
  public class AgentFlow : ICurrentFlow
  {
    public const string FLOW_ID_VARIABLE = "SYNELIO_FLOW_ID";

    private readonly string myFlowId = Environment.GetEnvironmentVariable(FLOW_ID_VARIABLE);

    public string FlowId
    {
      get { return StringEmptyToNull(myFlowId); }
    }

    private static string StringEmptyToNull(string s)
    {
      return s == null || s.Length == 0 ? null : s;
    }
  }

  public class FlowHolder : ICurrentFlow
  {
    private readonly string myFlowId;

    public FlowHolder(string flowId)
    {
      myFlowId = flowId;
    }

    public string FlowId
    {
      get { return myFlowId; }
    }
  }

  /// <summary>
  /// Writes every kind of message as a service message line of one flow: each line gets the
  /// message's timestamp and, outside the main flow, flowId. Test finish lines get the duration
  /// since the test's start line; blocks still open can be closed by <see cref="ClosePendingBlocks"/>.
  /// </summary>
  [ComponentImplementation]
  public class ServiceMessageLogger : ITextMessage, ITestMessage, IBlockMessage, IBuildRunnerErrorMessage,
                                      IBuildStatusServiceMessage, IImportMSTestsServiceMessage,
                                      IPublishArtifactsServiceMessage, IReportBuildNumberServiceMessage,
                                      IReportBuildStatisticsServiceMessage, IFlowInfoLogger, IFlowReporter
  {
    /// <summary>
    /// Stands in a status text for the text the build had before; the server puts that text in.
    /// </summary>
    public const string OLD_STATUS_TEXT = "{build.status.text}";

    private readonly ServiceMessageOutput myOutput;
    private readonly ICurrentFlow myFlow;
    private readonly Hashtable myTestStarts = new Hashtable();
    private readonly ArrayList myOpenBlocks = new ArrayList();

    public ServiceMessageLogger(ServiceMessageOutput output, ICurrentFlow flow)
    {
      myOutput = output;
      myFlow = flow;
    }

    private void Write(DateTime time, string name, params string[] keysAndValues)
    {
      var all = new string[keysAndValues.Length + 4];
      Array.Copy(keysAndValues, all, keysAndValues.Length);
      all[keysAndValues.Length] = "timestamp";
      all[keysAndValues.Length + 1] = ServiceMessage.FormatTimestamp(time);
      all[keysAndValues.Length + 2] = "flowId";
      all[keysAndValues.Length + 3] = myFlow.FlowId;
      myOutput.WriteLine(ServiceMessage.Format(name, all));
    }

    #region ITextMessage

    /// <summary>
    /// Service message lines in the text (for instance from a tool the build ran) are written as
    /// they are, so that the server gets them; the other lines around them become messages.
    /// </summary>
    public void Message(DateTime time, string text, Status status)
    {
      if (text == null || text.IndexOf(ServiceMessage.PREFIX, StringComparison.Ordinal) < 0)
      {
        Write(time, "message", "text", text ?? "", "status", status.ToString());
        return;
      }
      var plain = new StringBuilder();
      foreach (string line in text.Split('\n'))
      {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith(ServiceMessage.PREFIX))
        {
          plain.Append(plain.Length > 0 ? "\n" : "").Append(line.TrimEnd('\r'));
          continue;
        }
        if (plain.ToString().Trim().Length > 0)
          Write(time, "message", "text", plain.ToString(), "status", status.ToString());
        plain.Length = 0;
        myOutput.WriteLine(trimmed);
      }
      if (plain.ToString().Trim().Length > 0)
        Write(time, "message", "text", plain.ToString(), "status", status.ToString());
    }

    public void ErrorMessage(DateTime time, string text, string details)
    {
      Write(time, "message", "text", text ?? "", "errorDetails", details, "status", Status.ERROR.ToString());
    }

    public void ProgressMessage(DateTime time, string text, Status status)
    {
      Write(time, "progressMessage", "text", text ?? "", "status", status.ToString());
    }

    #endregion

    #region ITestMessage

    public void OpenTestSuite(DateTime time, string name)
    {
      Write(time, "testSuiteStarted", "name", name);
    }

    public void CloseTestSuite(DateTime time, string name)
    {
      Write(time, "testSuiteFinished", "name", name);
    }

    public void OpenTestBlock(DateTime time, string name)
    {
      lock (myTestStarts)
        myTestStarts[name] = time;
      Write(time, "testStarted", "name", name);
    }

    public void CloseTestBlock(DateTime time, string name)
    {
      string duration = null;
      lock (myTestStarts)
      {
        if (myTestStarts.ContainsKey(name))
        {
          var milliseconds = (long) (time - (DateTime) myTestStarts[name]).TotalMilliseconds;
          duration = Math.Max(0, milliseconds).ToString();
          myTestStarts.Remove(name);
        }
      }
      Write(time, "testFinished", "name", name, "duration", duration);
    }

    public void TestOutputMessage(DateTime time, string name, bool isError, string text)
    {
      Write(time, isError ? "testStdErr" : "testStdOut", "name", name, "out", text ?? "");
    }

    public void TestProblemMessage(DateTime time, string name, string message, string details)
    {
      Write(time, "testFailed", "name", name, "message", message ?? "", "details", details ?? "");
    }

    public void TestIgnoredMessage(DateTime time, string name, string message)
    {
      Write(time, "testIgnored", "name", name, "message", message ?? "");
    }

    #endregion

    #region IBlockMessage

    public void OpenBlock(DateTime time, string name, MessageBlockType type)
    {
      OpenBlock(time, name, null, type);
    }

    public void OpenBlock(DateTime time, string name, string description, MessageBlockType type)
    {
      lock (myOpenBlocks)
        myOpenBlocks.Add(new DictionaryEntry(name, type));
      Write(time, "blockOpened", "name", name, "description", description, "blockType", type.ToString());
    }

    public void CloseBlock(DateTime time, string name, MessageBlockType type)
    {
      lock (myOpenBlocks)
        for (int i = myOpenBlocks.Count - 1; i >= 0; i--)
          if ((string) ((DictionaryEntry) myOpenBlocks[i]).Key == name)
          {
            myOpenBlocks.RemoveAt(i);
            break;
          }
      Write(time, "blockClosed", "name", name, "blockType", type.ToString());
    }

    /// <summary>
    /// Closes the blocks opened and not closed yet, innermost first.
    /// </summary>
    public void ClosePendingBlocks()
    {
      ArrayList open;
      lock (myOpenBlocks)
      {
        open = new ArrayList(myOpenBlocks);
        myOpenBlocks.Clear();
      }
      open.Reverse();
      foreach (DictionaryEntry block in open)
        Write(DateTime.Now, "blockClosed", "name", (string) block.Key, "blockType", block.Value.ToString());
    }

    #endregion

    public void RunnerErrorMessage(DateTime time, string message, string details)
    {
      Write(time, "buildProblem", "description", message ?? "", "details", details);
    }

    public void SetStatus(ServiceMessageBuildStatus status, string text)
    {
      Write(DateTime.Now, "buildStatus", "status", status.ToString(), "text", text ?? "");
    }

    public string OldStatusText
    {
      get { return OLD_STATUS_TEXT; }
    }

    public void ImportReport(string path)
    {
      Write(DateTime.Now, "importData", "type", "mstest", "path", path);
    }

    public void UploadArtifactsFromFiles(string[] files)
    {
      foreach (string file in files)
        Write(DateTime.Now, "publishArtifacts", "path", file);
    }

    public void SetBuildNumber(string number)
    {
      Write(DateTime.Now, "buildNumber", "number", number);
    }

    public void ReportStatisticValue(string key, string value)
    {
      Write(DateTime.Now, "buildStatisticValue", "key", key, "value", value);
    }

    #region flows

    /// <summary>
    /// A flowStarted line carries the new flow's id and its parent's, whatever flow this logger
    /// writes in.
    /// </summary>
    public void FlowStarted(string flowId, string parentFlowId)
    {
      myOutput.WriteLine(ServiceMessage.Format("flowStarted", "flowId", flowId, "parent", parentFlowId,
                                               "timestamp", ServiceMessage.FormatTimestamp(DateTime.Now)));
    }

    public void FlowFinished(string flowId)
    {
      myOutput.WriteLine(ServiceMessage.Format("flowFinished", "flowId", flowId,
                                               "timestamp", ServiceMessage.FormatTimestamp(DateTime.Now)));
    }

    void IFlowReporter.FlowStarted(string flowId)
    {
      FlowStarted(flowId, myFlow.FlowId);
    }

    void IFlowReporter.FlowFinished(string flowId)
    {
      FlowFinished(flowId);
    }

    #endregion
  }
}
