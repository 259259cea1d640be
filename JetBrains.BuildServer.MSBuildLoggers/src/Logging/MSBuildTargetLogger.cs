/*
 * Opens and closes a block for each MSBuild target through the shared filter, under a "target-"
 * entry name. The verbosity check sits inside the actions, so the filter stack still tracks every
 * target and Push and Pop stay paired even when target blocks are not written.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using System;
  using JetBrains.BuildServer.CommonLoggers.Messages;
  using Microsoft.Build.Framework;

  public class MSBuildTargetLogger : IDisposable
  {
    private readonly IBlockMessage myBlock;
    private readonly MSBuildVerbosity myVerbosity;
    private readonly MSBuildLogFilter myFilter;

    public MSBuildTargetLogger(IBlockMessage block, MSBuildVerbosity verbosity, MSBuildLogFilter filter)
    {
      myBlock = block;
      myVerbosity = verbosity;
      myFilter = filter;
    }

    public void Dispose()
    {
    }

    public void TargetStarted(TargetStartedEventArgs e)
    {
      string blockName = GetBlockName(e.TargetName);

      myFilter.Push("target-" + blockName, delegate
                                             {
                                               // Even when this returns without writing, the entry
                                               // counts as opened, so Pop will still run the close
                                               // action.
                                               if (!myVerbosity.LogTarget) return;
                                               myBlock.OpenBlock(e.Timestamp, blockName, MessageBlockType.TARGET);
                                             });
    }

    private static string GetBlockName(string targetName)
    {
      return targetName;
    }

    public void TargetFinished(TargetFinishedEventArgs e)
    {
      string blockName = GetBlockName(e.TargetName);

      myFilter.Pop("target-" + blockName, delegate
                                            {
                                              // Checks the same setting as the open action, so a
                                              // close is written only where an open was written.
                                              if (!myVerbosity.LogTarget) return;
                                              myBlock.CloseBlock(e.Timestamp, blockName,MessageBlockType.TARGET);
                                            });
    }
  }
}
