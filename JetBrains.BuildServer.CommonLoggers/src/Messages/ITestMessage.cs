using System;

namespace JetBrains.BuildServer.CommonLoggers.Messages
{
  /// <summary>
  /// Test results. A test is opened, may get output, a problem or an ignore reason, and is closed;
  /// tests are grouped in suites.
  /// </summary>
  public interface ITestMessage
  {
    void OpenTestSuite(DateTime time, string name);
    void CloseTestSuite(DateTime time, string name);
    void OpenTestBlock(DateTime time, string name);
    void CloseTestBlock(DateTime time, string name);

    /// <summary>
    /// Output of a running test; isError is true for its standard error, false for its standard
    /// output.
    /// </summary>
    void TestOutputMessage(DateTime time, string name, bool isError, string text);

    /// <summary>
    /// The test failed: a short message and the details (stack trace).
    /// </summary>
    void TestProblemMessage(DateTime time, string name, string message, string details);

    void TestIgnoredMessage(DateTime time, string name, string message);
  }
}
