using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.CommandLine.Common.Logging;

namespace JetBrains.CommandLine.Common.Progress
{
  /// <summary>
  /// Shows a task's progress in the tool's log: the task as a block, the items and each further tenth of the work as
  /// debug lines. A command-line run is never canceled.
  /// </summary>
  public class ToolProgressIndicator : IProgressIndicator
  {
    [NotNull] private readonly IToolLogger myLogger;
    private string myTaskName;
    private bool myStarted;
    private double myTotal;
    private double myDone;
    private int myTenthsShown;

    public ToolProgressIndicator([NotNull] string taskName, [NotNull] IToolLogger logger)
    {
      if (logger == null)
        throw new ArgumentNullException("logger");
      myTaskName = taskName;
      myLogger = logger;
    }

    public void Start(int totalWorkUnits)
    {
      myTotal = totalWorkUnits;
      myDone = 0;
      myTenthsShown = 0;
      myStarted = true;
      myLogger.OpenBlock(myTaskName ?? "");
    }

    public void Advance(double units)
    {
      myDone += units;
      if (myTotal <= 0)
        return;
      var tenths = (int) Math.Min(10, Math.Floor(myDone * 10 / myTotal));
      if (tenths > myTenthsShown)
      {
        myTenthsShown = tenths;
        myLogger.Debug("{0}: {1}%", myTaskName, tenths * 10);
      }
    }

    public void Stop()
    {
      if (!myStarted)
        return;
      myStarted = false;
      myLogger.CloseBlock(myTaskName ?? "");
    }

    public string TaskName
    {
      get { return myTaskName; }
      set { myTaskName = value; }
    }

    public string CurrentItemText
    {
      set
      {
        if (!string.IsNullOrEmpty(value))
          myLogger.Debug(value);
      }
    }

    public bool IsCanceled
    {
      get { return false; }
    }

    public void Dispose()
    {
      Stop();
    }
  }
}
