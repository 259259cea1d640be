/*
 * Maps project start and finish events onto log blocks through the shared filter, so a project
 * block opens only when something is logged inside it, or at once when empty-block filtering is
 * off. A block is named by its path relative to the checkout directory when the project lies under
 * it, and otherwise by its file name. Closing a failed project writes an error message, closes the
 * block and waits for output to flush.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using System;
  using System.IO;
  using JetBrains.BuildServer.CommonLoggers;
  using JetBrains.BuildServer.CommonLoggers.Messages;
  using JetBrains.SyneLio.Utils;
  using Microsoft.Build.Framework;

  public class MSBuildProjectLogger : IDisposable
  {
    private readonly IBlockMessage myBlock;
    private readonly IFlushable myFlush;
    private readonly IAgentParameters myAgent;
    private readonly MSBuildLogFilter myFilter;
    private readonly ITextMessage myMessage;

    public MSBuildProjectLogger(IBlockMessage block, IFlushable flush, IAgentParameters agent, MSBuildLogFilter filter,
                                ITextMessage message)
    {
      myBlock = block;
      myFlush = flush;
      myAgent = agent;
      myFilter = filter;
      myMessage = message;
    }

    public void Dispose()
    {
    }

    private string BlockName(string projectFile)
    {
      try
      {
        // The prefix test ignores case. With checkout "C:\work", project "C:\Work\src\a.csproj" is
        // named through FileUtil.RelativePathTo, while a project elsewhere keeps only "a.csproj".
        // Any exception yields the full path.
        return projectFile.ToLower().StartsWith(myAgent.CheckoutDirectory.ToLower())
                 ? FileUtil.RelativePathTo(myAgent.CheckoutDirectory, projectFile)
                 : Path.GetFileName(projectFile);
      }
      catch (Exception)
      {
        return projectFile;
      }
    }

    public void ProjectStarted(ProjectStartedEventArgs e)
    {
      var blockName = BlockName(e.ProjectFile);
      // The "project-" prefix keeps this entry distinct from target and task entries with the same
      // name when Pop checks the pairing.
      myFilter.Push("project-" + blockName, delegate
                                              {
                                                myBlock.OpenBlock(e.Timestamp,
                                                                    blockName,
                                                                    DescribeBlock(e), getProjectBlockType(e.ProjectFile));
                                              });
    }

    private static string DescribeBlock(ProjectStartedEventArgs e)
    {
      // A list is recognized by a comma, semicolon or space after the first character.
      // "Build;Test" gives "Build targets: Build;Test", and "Rebuild" gives "Build target:
      // Rebuild".
      var targets = e.TargetNames;
      if (targets == null || StringUtil.IsNullOrEmpty(targets))
        return "Build default targets";
      else return targets.IndexOfAny(",; ".ToCharArray()) > 0
        ? "Build targets: " + targets
               : "Build target: " + targets;
    }

    public void ProjectFinished(ProjectFinishedEventArgs e)
    {
      var blockName = BlockName(e.ProjectFile);
      myFilter.Pop("project-" + blockName, delegate
                                             {
                                               if (!e.Succeeded)
                                               {
                                                 myMessage.ErrorMessage(e.Timestamp,
                                                                        "Project " + blockName + " failed.", "");
                                               }
                                               myBlock.CloseBlock(e.Timestamp, blockName, getProjectBlockType(e.ProjectFile));
                                               myFlush.FlushAndWait();
                                             });
    }

    /// <summary>
    /// Solution and known project extensions, in any case, become build configuration blocks; any
    /// other file, such as a .proj, becomes a target block.
    /// </summary>
    private static MessageBlockType getProjectBlockType(string name)
    {
      var lower = name.ToLower();
      return lower.EndsWith(".sln")
             || lower.EndsWith(".csproj")
             || lower.EndsWith(".vbproj")
             || lower.EndsWith(".fsproj")
             || lower.EndsWith(".vcxproj")
             || lower.EndsWith(".vcproj")
               ? MessageBlockType.BUILD_CONFIGURATION
               : MessageBlockType.TARGET;
    }
  }

}
