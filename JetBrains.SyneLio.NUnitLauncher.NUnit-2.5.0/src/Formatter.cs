/*
 * Turns a finished NUnit result tree into reports, one for each formatter entry: XML written by
 * NUnit's XmlResultWriter, or a plain-text summary followed by numbered lists of errors and
 * failures and of tests not run. Each report either goes to a file named from the root result's
 * name, "-results" and the formatter's extension, or is sent as one text message stamped with the
 * current time. An exception raised while formatting is logged and rethrown as BuildException. The
 * plain-text writers recurse over the result tree and share reportIndex, so each section's
 * numbering depends on the reset at its start.
 */
using System;
using System.IO;
using System.Text;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;
using NUnit.Core;
using NUnit.Util;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class Formatter : IFormatter
  {
    private static readonly ILog LOG = LogManager.GetLogger(typeof (Formatter));
    private readonly ITextMessage myTextMessage;
    /// <summary>
    /// Running number printed by WriteSingleResult. It is reset to 0 at the start of each section,
    /// so entries under "Errors and Failures" and under "Tests Not Run" each count from 1. Because
    /// it is instance state, calls that format at the same time on one Formatter would share it.
    /// </summary>
    private int reportIndex = 0;
    private const string POSTFIX = "-results";

    public Formatter(ITextMessage myTextMessage) => this.myTextMessage = myTextMessage;

    /// <summary>
    /// A null formatters array writes nothing, and entries whose Type is neither Xml nor Plain are
    /// skipped. Entries run in order, so an exception on one entry stops the entries after it.
    /// </summary>
    public void FormatResult(NUnitTestArguments testElement, TestResult result,
                             NUnitFormatter[] formatters)
    {
      Formatter.LOG.Info("Formatter started formatting output");
      try
      {
        if (formatters != null)
        {
          foreach (NUnitFormatter nunitFormatter in formatters)
          {
            if (nunitFormatter.Type == FormatterType.Xml)
              this.FormatXml(result, nunitFormatter);
            else if (nunitFormatter.Type == FormatterType.Plain)
              this.FormatPlain(result, nunitFormatter, testElement);
          }
        }
      }
      catch (Exception ex)
      {
        Formatter.LOG.Error((object) ex);
        // Wraps every failure, including I/O errors from creating an output file, and keeps the
        // original exception as the inner one.
        throw new BuildException("Test results could not be formatted.", ex);
      }
    }

    private void FormatPlain(TestResult result, NUnitFormatter formatter,
                             NUnitTestArguments testElement)
    {
      if (formatter.UseFile)
      {
        string outputFile = Formatter.GetOutputFile(formatter, result);
        Formatter.LOG.DebugFormat("Format plain to {0}", (object) outputFile);
        // StreamWriter(path) creates the file or overwrites an existing one. The using block
        // disposes the writer, which flushes the report.
        using (TextWriter writer = (TextWriter) new StreamWriter(outputFile))
        {
          this.CreateSummaryDocument(result, writer, testElement);
        }
      }
      else
      {
        // The whole report is built in memory and sent as a single message.
        TextWriter writer = (TextWriter) new StringWriter();
        this.CreateSummaryDocument(result, writer, testElement);
        Formatter.LOG.Debug((object) "Format plain to message");
        this.myTextMessage.Message(DateTime.Now, writer.ToString(), Status.Normal);
      }
    }

    /// <summary>
    /// For example, result.Name "Core", Extension ".txt" and OutputDirectory "out" give "&lt;full
    /// path of out&gt;/Core-results.txt". With no OutputDirectory the name stays relative to the
    /// current directory. When a directory is given, Path.GetFileName keeps only the part after the
    /// last directory separator in the name.
    /// </summary>
    private static string GetOutputFile(NUnitFormatter formatter, TestResult result)
    {
      string path = result.Name + "-results" + formatter.Extension;
      if (formatter.OutputDirectory != null)
      {
        // CreateDirectory also creates any missing parent directories.
        if (!Directory.Exists(formatter.OutputDirectory))
          Directory.CreateDirectory(formatter.OutputDirectory);
        path = Path.Combine(Path.GetFullPath(formatter.OutputDirectory),
                            Path.GetFileName(path));
      }
      return path;
    }

    private void FormatXml(TestResult result, NUnitFormatter formatter)
    {
      if (formatter.UseFile)
      {
        string outputFile = Formatter.GetOutputFile(formatter, result);
        Formatter.LOG.DebugFormat("Format xml to {0}", (object) outputFile);
        // File.CreateText overwrites an existing file.
        using (TextWriter textWriter = File.CreateText(outputFile))
          new XmlResultWriter(textWriter).SaveTestResult(result);
      }
      else
      {
        Formatter.LOG.DebugFormat("Format xml to message");
        TextWriter writer = (TextWriter) new StringWriter();
        new XmlResultWriter(writer).SaveTestResult(result);
        // In the message branch the first line of the serialized XML is discarded. Each remaining
        // line is trimmed of indentation and trailing spaces and ends with a newline.
        using (TextReader textReader = (TextReader) new StringReader(writer.ToString()))
        {
          textReader.ReadLine();
          StringBuilder builder = new StringBuilder();
          // Peek returns -1 only at the end of the text, so every line after the first is kept.
          while (textReader.Peek() > -1)
            builder.Append(textReader.ReadLine().Trim()).Append(Environment.NewLine);
          this.myTextMessage.Message(DateTime.Now, builder.ToString(), Status.Normal);
        }
      }
    }

    /// <summary>
    /// The summary is always written. The errors section appears only when ErrorsAndFailures &gt;
    /// 0, and the not-run section only when TestsNotRun &gt; 0.
    /// </summary>
    private void CreateSummaryDocument(TestResult result, TextWriter writer,
                                       NUnitTestArguments test)
    {
      ResultSummarizer summary = new ResultSummarizer(result);
      Formatter.WriteSummaryReport(writer, summary);
      if (summary.ErrorsAndFailures > 0)
        this.WriteErrorsAndFailuresReport(writer, result);
      if (summary.TestsNotRun <= 0)
        return;
      this.WriteNotRunReport(writer, result);
    }

    private static void WriteSummaryReport(TextWriter w, ResultSummarizer summary)
    {
      // The first line looks like "Tests run: 10, Errors: 1, Failures: 2, Inconclusive: 0 Time:
      // 1.5 seconds".
      w.WriteLine("Tests run: {0}, Errors: {1}, Failures: {2}, Inconclusive: {3} Time: {4} seconds",
                  (object) summary.TestsRun, (object) summary.Errors,
                  (object) summary.Failures, (object) summary.Inconclusive,
                  (object) summary.Time);
      w.WriteLine("  Not run: {0}, Invalid: {1}, Ignored: {2}, Skipped: {3}",
                  (object) summary.TestsNotRun, (object) summary.NotRunnable,
                  (object) summary.Ignored, (object) summary.Skipped);
      w.WriteLine();
    }

    private void WriteErrorsAndFailuresReport(TextWriter w, TestResult result)
    {
      this.reportIndex = 0;
      w.WriteLine("Errors and Failures:");
      this.WriteErrorsAndFailures(w, result);
      w.WriteLine();
    }

    /// <summary>
    /// Subtrees that were not executed are skipped entirely. A suite is listed itself only when it
    /// failed or errored in SetUp, and its children are then visited. A leaf is listed only when it
    /// is a failure or an error.
    /// </summary>
    private void WriteErrorsAndFailures(TextWriter w, TestResult result)
    {
      if (!result.Executed)
        return;
      if (result.HasResults)
      {
        if ((result.IsFailure || result.IsError) &&
            result.FailureSite == FailureSite.SetUp)
          this.WriteSingleResult(w, result);
        foreach (TestResult result1 in result.Results)
          this.WriteErrorsAndFailures(w, result1);
      }
      else
      {
        if (!result.IsFailure && !result.IsError)
          return;
        this.WriteSingleResult(w, result);
      }
    }

    private void WriteNotRunReport(TextWriter w, TestResult result)
    {
      this.reportIndex = 0;
      w.WriteLine("Tests Not Run:");
      this.WriteNotRunResults(w, result);
      w.WriteLine();
    }

    /// <summary>
    /// Visits every suite regardless of Executed and lists each leaf whose Executed is false.
    /// </summary>
    private void WriteNotRunResults(TextWriter w, TestResult result)
    {
      if (result.HasResults)
      {
        foreach (TestResult result1 in result.Results)
          this.WriteNotRunResults(w, result1);
      }
      else
      {
        if (result.Executed)
          return;
        this.WriteSingleResult(w, result);
      }
    }

    private void WriteSingleResult(TextWriter w, TestResult result)
    {
      // Failures and errors are labelled with the site and the state, such as "SetUp Failure".
      // Other results show only the state, such as "Ignored".
      string str = result.IsFailure || result.IsError
                     ? string.Format("{0} {1}", result.FailureSite, result.ResultState)
                     : result.ResultState.ToString();
      // The pre-increment makes the first entry "1)".
      w.WriteLine("{0}) {1} : {2}", ++this.reportIndex, (object) str, result.FullName);
      // The message line is indented by three spaces and is left out when the message is null or
      // empty.
      if (result.Message != null && result.Message != string.Empty)
        w.WriteLine("   {0}", (object) result.Message);
      if (result.StackTrace == null || !(result.StackTrace != string.Empty))
        return;
      // Failure stack traces pass through NUnit's StackTraceFilter. Any other result's trace is
      // written raw, with an extra newline.
      w.WriteLine(result.IsFailure
                    ? StackTraceFilter.Filter(result.StackTrace)
                    : result.StackTrace + Environment.NewLine);
    }
  }
}
