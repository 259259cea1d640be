/*
 * Checks the ##synelio service message lines: escaping and dropping of null values in
 * ServiceMessage.Format, and splitting of multi-line text by ServiceMessageLogger. It also checks
 * that LoggingContext flows nest and close in order. Output is caught by swapping Console.Out and
 * restoring it in finally, and the Attribute helper pulls one quoted value out of a written line.
 */
using System;
using System.IO;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.BuildServer.CommonLoggers.Messages;
using Xunit;

// The tests below redirect Console.Out and set environment variables: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
  public class ServiceMessageTests
  {
    [Fact]
    public void ValuesAreEscapedAndNullValuesLeftOut()
    {
      // Arguments come as name, value pairs, and the errorDetails pair is left out because its
      // value is null. The expected escapes are ' to |', [ to |[, | to ||, ] to |], CR to |r, LF
      // to |n, U+0085 to |x, and U+0001 to |0x0001.
      var line = ServiceMessage.Format("message", "text", "it's [a|b]\r\nnext\u0085\u0001", "errorDetails", null, "status", "ERROR");
      Assert.Equal("##synelio[message text='it|'s |[a||b|]|r|nnext|x|0x0001' status='ERROR']", line);
    }

    [Fact]
    public void ServiceMessageLinesInAMessageTextPassAsTheyAre()
    {
      var output = new StringWriter();
      var old = Console.Out;
      Console.SetOut(output);
      try
      {
        // Each plain line of the text becomes its own message. The indented service-message line
        // is written unchanged apart from its leading spaces.
        new ServiceMessageLogger(new ServiceMessageOutput(), new FlowHolder(null))
          .Message(DateTime.Now, "before\r\n  ##synelio[buildNumber number='7']\r\nafter", Status.NORMAL);
      }
      finally
      {
        Console.SetOut(old);
      }
      var lines = output.ToString().Trim().Split('\n');
      Assert.Equal(3, lines.Length);
      Assert.StartsWith("##synelio[message text='before' status='NORMAL'", lines[0]);
      // Only this line is compared whole, so the CR that a CRLF newline leaves before the split is
      // trimmed.
      Assert.Equal("##synelio[buildNumber number='7']", lines[1].TrimEnd('\r'));
      Assert.StartsWith("##synelio[message text='after' status='NORMAL'", lines[2]);
    }

    [Fact]
    public void NestedFlowsCarryTheirIdsAndFinishWithOpenBlocksClosed()
    {
      var output = new StringWriter();
      var old = Console.Out;
      Console.SetOut(output);
      try
      {
        var messages = new ServiceMessageOutput();
        var logger = new ServiceMessageLogger(messages, new FlowHolder(null));
        // The expected seven lines are: flowStarted outer (parent 'agent'), flowStarted inner
        // (parent outer), blockOpened, message, blockClosed, flowFinished inner, and then
        // flowFinished outer. Disposing inner closes its open block before finishing the flow, and
        // leaving the using block finishes outer last.
        ILoggingContext root = new LoggingContext(logger, messages, new AgentFlowAwareFlowIdGeneratorImpl(logger, new FlowHolder("agent")));
        using (var outer = root.ForNewFlowId())
        {
          var inner = outer.ForNewFlowId();
          ((IBlockMessage) inner.Container.GetComponent(typeof (IBlockMessage))).OpenBlock(DateTime.Now, "build", MessageBlockType.TARGET);
          inner.TextMessage.Message(DateTime.Now, "hello", Status.NORMAL);
          inner.Dispose();
          Assert.True(inner.IsDisposed);
        }
      }
      finally
      {
        Console.SetOut(old);
      }

      var lines = output.ToString().Trim().Split('\n');
      Assert.Equal(7, lines.Length);
      var outerId = Attribute(lines[0], "flowId");
      var innerId = Attribute(lines[1], "flowId");
      Assert.StartsWith("##synelio[flowStarted ", lines[0]);
      Assert.Equal("agent", Attribute(lines[0], "parent"));
      Assert.Equal(outerId, Attribute(lines[1], "parent"));
      Assert.NotEqual(outerId, innerId);
      Assert.StartsWith("##synelio[blockOpened name='build'", lines[2]);
      Assert.StartsWith("##synelio[message text='hello' status='NORMAL'", lines[3]);
      Assert.Equal(innerId, Attribute(lines[3], "flowId"));
      Assert.StartsWith("##synelio[blockClosed name='build' blockType='TARGET'", lines[4]);
      Assert.Equal(innerId, Attribute(lines[4], "flowId"));
      Assert.StartsWith("##synelio[flowFinished flowId='" + innerId + "'", lines[5]);
      Assert.StartsWith("##synelio[flowFinished flowId='" + outerId + "'", lines[6]);
    }

    /// <summary>
    /// The leading space keeps a key from matching the end of a longer one. Skipping key.Length + 3
    /// steps over the space, '=' and the opening quote, so for flowId the value starts 9 characters
    /// after the match. The method returns null when the key is absent.
    /// </summary>
    private static string Attribute(string line, string key)
    {
      var start = line.IndexOf(" " + key + "='", StringComparison.Ordinal);
      if (start < 0) return null;
      start += key.Length + 3;
      return line.Substring(start, line.IndexOf('\'', start) - start);
    }
  }
}
