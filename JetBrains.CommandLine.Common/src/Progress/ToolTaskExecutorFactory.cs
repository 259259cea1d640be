using System;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.CommandLine.Common.Logging;
using JetBrains.Util;

namespace JetBrains.CommandLine.Common.Progress
{
  /// <summary>
  /// The tools' task executors: a task runs at once on the calling thread, its progress shown in the tool's log
  /// (ToolProgressIndicator). As the platform's executors do, a failing task is logged and gives false (a canceled one
  /// only false).
  /// </summary>
  [ShellComponent]
  public class ToolTaskExecutorFactory : ITaskExecutorFactory
  {
    private readonly IToolLogger myLogger;

    public ToolTaskExecutorFactory(IToolLogger logger)
    {
      myLogger = logger;
    }

    public ITaskExecutor CreateExecutor()
    {
      return new ToolTaskExecutor(myLogger);
    }

    private sealed class ToolTaskExecutor : ITaskExecutor
    {
      private readonly IToolLogger myLogger;

      public ToolTaskExecutor(IToolLogger logger)
      {
        myLogger = logger;
      }

      public bool ExecuteTask(string name, TaskCancelable cancelable, Action<IProgressIndicator> task)
      {
        try
        {
          using (var progress = new ToolProgressIndicator(name, myLogger))
            task(progress);
          return true;
        }
        catch (Exception ex)
        {
          if (!ex.ContainsProcessCancelledException())
            Logger.LogException(ex);
          return false;
        }
      }
    }
  }
}
