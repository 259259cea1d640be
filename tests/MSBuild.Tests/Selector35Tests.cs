/*
 * Checks that the 3.5 selector keys a started project by its own node and project context ids,
 * with a parent key taken from its parent context. An event without a context is keyed "unknown",
 * and a message from a task in the same project gets that project's key.
 */
using JetBrains.BuildServer.MSBuildLoggers.Helper;
using Microsoft.Build.Framework;
using Xunit;

namespace MSBuild.Tests
{
  public class Selector35Tests
  {
    [Fact]
    public void AProjectStartedByAnotherIsKeyedByNodeAndProjectUnderItsParent()
    {
      var started = new ProjectStartedEventArgs(1, "started", null, "b.proj", "Build", null, null,
        new BuildEventContext(2, 0, 3, 0));
      started.BuildEventContext = new BuildEventContext(2, 0, 7, 0);
      var selector = new MSBuild_3_5_Selector();

      var key = selector.FromEvent(started);
      Assert.Equal("node_2;project_7", key.Key);
      Assert.Equal("node_2;project_3", key.ParentKey.Key);

      var message = new BuildMessageEventArgs("text", null, null, MessageImportance.High);
      Assert.Equal("unknown", selector.FromEvent(message).Key);
      message.BuildEventContext = new BuildEventContext(2, 0, 7, 4);
      Assert.Equal(key, selector.FromEvent(message));
    }
  }
}
