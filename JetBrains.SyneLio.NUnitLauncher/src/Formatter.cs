/*
 * Turns an NUnit result tree into XML or plain-text reports, written either to a file or sent as a
 * build text message. FormatResult picks FormatXml or FormatPlain for each formatter by its type,
 * and both use GetOutputFile when the formatter writes to disk. Plain text comes from
 * CreateSummaryDocument, which writes the counts and then walks the result tree recursively for
 * errors, failures and tests not run. Every listed entry goes through WriteSingleResult, which
 * numbers it from the shared reportIndex field.
 */
using System;
using System.Text;
using System.IO;
using JetBrains.BuildServer.CommonLoggers;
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
    private const string POSTFIX = "-results";
    private readonly JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage myTextMessage;
    private static readonly ILog LOG = LogManager.GetLogger(typeof(Formatter));

    public Formatter(JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage textMessage)
    {
      this.myTextMessage = textMessage;
    }

    /// <summary>
    /// Any failure while writing results is logged and rethrown as a BuildException, which fails
    /// the step.
    /// </summary>
    public void FormatResult(JetBrains.SyneLio.NUnitCommon.NUnit.NUnitTestArguments testElement, NUnit.Core.TestResult result, NUnitFormatter[] formatters)
    {
      LOG.Info("Formatter started formatting output");
      try
      {
        // A null formatters array writes nothing and raises no error.
        if(formatters != null)
        {
          // Formatters of a type other than Xml or Plain are ignored.
          foreach (var formatter in formatters)
          {
            if(formatter.Type == FormatterType.Xml)
            {
                FormatXml(result, formatter);
            } 
            else if(formatter.Type == FormatterType.Plain)
            {   
                FormatPlain(result, formatter, testElement);
            }
          }
        }
      }
      catch(Exception ex)
      {
        LOG.Error(ex);
        throw new BuildException("Test results could not be formatted.", ex);
      }
    }

    private void FormatPlain(NUnit.Core.TestResult result, NUnitFormatter formatter, NUnitTestArguments testElement)
    {
      TextWriter writer;
      if(formatter.UseFile)
      {
          var outfile = GetOutputFile(formatter, result);
          LOG.DebugFormat("Format plain to {0}", outfile);
          // StreamWriter on a path creates the file or overwrites an existing one, so repeated
          // runs replace earlier reports of the same name.
          writer = new StreamWriter(outfile);
          try
          {
            CreateSummaryDocument(result, writer, testElement);
          } finally
          {
            // Disposing in finally flushes and closes the file even when writing the summary
            // throws.
            if (writer != null) writer.Dispose();
          }
      } else
      {
          // In message mode the whole summary goes into memory first and is then sent as one
          // message stamped with the local time.
          writer = new StringWriter();
          CreateSummaryDocument(result, writer, testElement);
          LOG.Debug("Format plain to message");
          myTextMessage.Message(DateTime.Now, writer.ToString(), JetBrains.BuildServer.CommonLoggers.Messages.Status.NORMAL);
      }
    }

    /// <summary>
    /// The file name is the result name plus "-results" plus the extension, e.g. "Suite" and ".txt"
    /// give "Suite-results.txt".
    /// </summary>
    private static string GetOutputFile(NUnitFormatter formatter, NUnit.Core.TestResult result)
    {
      var outfile = result.Name + POSTFIX + formatter.Extension;
      if (formatter.OutputDirectory != null)
      {
        // The output directory is created on demand; without a directory the file lands in the
        // current working directory.
        if (!Directory.Exists(formatter.OutputDirectory)) Directory.CreateDirectory(formatter.OutputDirectory);
        // GetFileName strips any directory part of the result name so the file stays inside the
        // output directory.
        outfile = Path.Combine(Path.GetFullPath(formatter.OutputDirectory), Path.GetFileName(outfile));
      }
      return outfile;
    }

    private void FormatXml(NUnit.Core.TestResult result, NUnitFormatter formatter)
    {
      TextWriter writer;
      if(formatter.UseFile)
      {
          var outfile = GetOutputFile(formatter, result);
          LOG.DebugFormat("Format xml to {0}", outfile);
          // File.CreateText also overwrites any existing file at this path.
          writer = File.CreateText(outfile);
          try
          {
            new XmlResultWriter(writer).SaveTestResult(result);
          } finally 
          {
            if (writer != null) writer.Dispose();
          }
      } else
      {
          LOG.DebugFormat("Format xml to message");
          writer = new StringWriter();
          new XmlResultWriter(writer).SaveTestResult(result);
            using (var reader = new StringReader(writer.ToString()))
            {
                // Drops the first line of the XML before sending it as a message.
                reader.ReadLine();
                var res = new StringBuilder();
                // Peek returns -1 once the text is used up. Each remaining line is trimmed of
                // indentation and joined with the platform newline.
                while (reader.Peek() > -1)
                    res.Append(reader.ReadLine().Trim()).Append(Environment.NewLine);
                myTextMessage.Message(DateTime.Now, res.ToString(), JetBrains.BuildServer.CommonLoggers.Messages.Status.NORMAL);
            }
      }
    }

    /// <summary>
    /// Numbering for the "n)" entries; each report section restarts it at zero, so numbers are per
    /// section.
    /// </summary>
    private int reportIndex = 0;

    private void CreateSummaryDocument(NUnit.Core.TestResult result, TextWriter writer, NUnitTestArguments test)
    {
      // ResultSummarizer derives the counts from the whole tree; they decide which of the sections
      // below appear.
      ResultSummarizer summary = new ResultSummarizer(result);

      WriteSummaryReport( writer, summary );

      // Each section is written only when its count is nonzero. For example, 0 errors and 2
      // failures still produce the errors-and-failures section.
      if ( summary.Errors + summary.Failures > 0 )
        WriteErrorsAndFailuresReport( writer, result );

      if ( summary.TestsNotRun > 0 )
        WriteNotRunReport( writer, result );
    }

    private static void WriteSummaryReport(TextWriter writer, ResultSummarizer summary)
    {
      writer.WriteLine("Tests run: {0}, Errors: {1}, Failures: {2}, Inconclusive: {3} Time: {4} seconds",
        summary.TestsRun, summary.Errors, summary.Failures, summary.Inconclusive, summary.Time);
      writer.WriteLine("  Not run: {0}, Invalid: {1}, Ignored: {2}, Skipped: {3}",
        summary.TestsNotRun, summary.NotRunnable, summary.Ignored, summary.Skipped);
      writer.WriteLine();
    }

    private void WriteErrorsAndFailuresReport(TextWriter writer, NUnit.Core.TestResult result)
    {
      // Resetting here makes numbering start again at 1 in this section, because WriteSingleResult
      // pre-increments.
      reportIndex = 0;
      writer.WriteLine("Errors and Failures:");
      WriteErrorsAndFailures( writer, result );
      writer.WriteLine();
    }

    private void WriteErrorsAndFailures(TextWriter writer, NUnit.Core.TestResult result)
    {
      // Results that were not executed are skipped together with their whole subtree;
      // WriteNotRunResults lists those instead.
      if ( result.Executed )
      {
        if ( result.HasResults )
        {
          // A setup failure on a suite is written once for the suite itself, then its children are
          // still walked.
          if ((result.IsFailure || result.IsError) && result.FailureSite == FailureSite.SetUp)
            WriteSingleResult( writer, result );
          // Children are visited depth-first in their stored order, so numbering follows the tree
          // order.
          foreach ( NUnit.Core.TestResult childResult in result.Results )
            WriteErrorsAndFailures( writer, childResult );
        }
        else if ( result.IsFailure || result.IsError )
        {
          WriteSingleResult( writer, result );
        }
      }
    }

    private void WriteNotRunReport(TextWriter writer, NUnit.Core.TestResult result)
    {
      reportIndex = 0;
      writer.WriteLine("Tests Not Run:");
      WriteNotRunResults( writer, result );
      writer.WriteLine();
    }

    private void WriteNotRunResults(TextWriter writer, NUnit.Core.TestResult result)
    {
      // Only leaf results are listed as not run; suites only recurse.
      if ( result.HasResults )
      {
        foreach ( NUnit.Core.TestResult childResult in result.Results )
          WriteNotRunResults( writer, childResult );
      }
      else if ( !result.Executed )
      {
        WriteSingleResult( writer, result );
      }
    }

    private void WriteSingleResult(TextWriter writer, NUnit.Core.TestResult result)
    {
      // Failures and errors are labelled with site and state, for example "SetUp Failure". Other
      // results show only their state, such as "Ignored".
      string resultType = result.IsFailure || result.IsError
        ? string.Format("{0} {1}", result.FailureSite, result.ResultState)
        : result.ResultState.ToString();

      // The pre-increment makes the first entry of a section 1.
      writer.WriteLine("{0}) {1} : {2}", ++reportIndex, resultType, result.FullName);

      // Empty or null messages and stack traces add no line at all.
      if (result.Message != null && result.Message != string.Empty)
        writer.WriteLine("   {0}", result.Message);

      if (result.StackTrace != null && result.StackTrace != string.Empty)
        writer.WriteLine(result.IsFailure ? StackTraceFilter.Filter(result.StackTrace) : result.StackTrace + Environment.NewLine);
    }
  }
}
