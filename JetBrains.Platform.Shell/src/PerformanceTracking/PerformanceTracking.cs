using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Util;

namespace JetBrains.Application.PerformanceTracking
{
  /// <summary>
  /// Provides a centralized mechanism for announcing the start and end of events which should be tracked for performance metrics.
  /// The reported activity is passed on to every registered reporter.
  /// </summary>
  [ShellComponent]
  public class PerformanceTracking : IPerformanceTracking
  {
    public IEnumerable<IPerformanceTrackingReporter> Reporters { get; private set; }

    public PerformanceTracking (IEnumerable<IPerformanceTrackingReporter> reporters)
    {
      Reporters = reporters;
    }

    public virtual void LogStart(string actionId, string testName)
    {
      Log(actionId + " " + testName + " START: " + DateTime.Now);
    }
    
    public virtual void LogEnd(string actionId, string testName)
    {
      Log(actionId + " " + testName + " END: " + DateTime.Now);
    }

    /// <summary>
    /// Reports go out in the enumeration order of the injected reporters, synchronously on the
    /// calling thread.
    /// </summary>
    private void Log(string result)
    {
      foreach (var reporter in Reporters)
      {
        reporter.Report(result);
      }
    }
  }
}
