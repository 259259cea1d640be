/*
 * Throws an exception that wraps another, builds a PersistableExceptionData report from it, and
 * counts the messages the cache finds in the rendered trace.
 */
using System;
using JetBrains.Application.ExceptionReport;
using Xunit;

namespace Shell.Tests
{
  public class ExceptionStackTraceParserTests
  {
    private static void ThrowInner()
    {
      throw new ArgumentException("The inner failure.");
    }

    private static void ThrowOuter()
    {
      try
      {
        ThrowInner();
      }
      catch (Exception ex)
      {
        // Keeping ex as the inner exception gives the report a second exception section.
        throw new InvalidOperationException("The outer failure.", ex);
      }
    }

    [Fact]
    public void AReportOfTwoThrownExceptionsHasOneMessageForEachAndOneForTheReport()
    {
      Exception thrown = null;
      try
      {
        ThrowOuter();
      }
      catch (Exception ex)
      {
        thrown = ex;
      }

      // Both sections of the rendered report carry a stack trace.
      var report = new PersistableExceptionData(thrown);
      // Three counts one message each for the outer and inner exceptions plus one for the report.
      using (var cache = new ExceptionStackTraceCache())
        Assert.Equal(3, cache.GetStackTrace(report).ExceptionMessagesCount());
    }
  }
}
