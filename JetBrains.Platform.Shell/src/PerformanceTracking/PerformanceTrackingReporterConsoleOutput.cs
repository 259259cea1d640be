/*
 * Writes each performance tracking message as one line to standard output.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.Application.PerformanceTracking
{
  [ShellComponent]
  public class PerformanceTrackingReporterConsoleOutput : IPerformanceTrackingReporter
  {

    public void Report(string result)
    {
      Console.Out.WriteLine(result);
    }
  }
}
