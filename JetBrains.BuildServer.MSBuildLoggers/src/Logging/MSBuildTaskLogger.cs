/*
 * Opens and closes a block for each MSBuild task through the shared filter, under a "task-" entry
 * name; whether a block is written depends on the verbosity for that task name. Before an Exec
 * task, or any task whose name contains "nant", pending output is flushed and waited on, so it is
 * written out before the task runs.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using System;
  using JetBrains.BuildServer.CommonLoggers;
  using JetBrains.BuildServer.CommonLoggers.Messages;
  using Microsoft.Build.Framework;

  public class MSBuildTaskLogger:IDisposable
  {
    private readonly IBlockMessage myBlock;
    private readonly IFlushable myFlush;
    private readonly MSBuildVerbosity myVerbosity;
    private readonly MSBuildLogFilter myFilter;

    public MSBuildTaskLogger(IBlockMessage block, IFlushable flush, MSBuildVerbosity verbosity, MSBuildLogFilter filter)
    {
      myBlock = block;
      myFlush = flush;
      myVerbosity = verbosity;
      myFilter = filter;
    }

    public void Dispose()
    {
    }

    public void TaskStarted(TaskStartedEventArgs e)
    {
      var blockName = e.TaskName;

      // "Exec" must match exactly, including case, while the "nant" test ignores case, so a name
      // such as "NAntTask" also triggers the flush.
      if (blockName == "Exec" ||
          blockName.IndexOf("nant", StringComparison.InvariantCultureIgnoreCase) != -1)
        myFlush.FlushAndWait();

      myFilter.Push("task-" + blockName, delegate
                                           {
                                             if(!myVerbosity.LogTask(e.TaskName))return;

                                             myBlock.OpenBlock(e.Timestamp, blockName, MessageBlockType.TARGET_NODE);
                                           });
    }

    public void TaskFinished(TaskFinishedEventArgs e)
    {
      var blockName = e.TaskName;
      myFilter.Pop("task-" + blockName, delegate
                                          {
                                            // Tests the same task name as TaskStarted, so the open
                                            // and close decisions agree for a given task.
                                            if(!myVerbosity.LogTask(blockName))return;

                                            myBlock.CloseBlock(e.Timestamp, blockName, MessageBlockType.TARGET_NODE);
                                          });
    }
  }
}
