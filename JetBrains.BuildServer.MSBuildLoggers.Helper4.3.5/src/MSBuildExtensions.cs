/*
 * Maps MSBuild build events to logging keys built from the event's node and project context ids. A
 * missing or invalid context yields a shared "unknown" key. A project-started event with a valid,
 * different parent context gets its key nested under the parent's key.
 */
using System;
using Microsoft.Build.Framework;
using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
using JetBrains.Container;

namespace JetBrains.BuildServer.MSBuildLoggers.Helper
{
	public static class MSBuildExtensions
	{
		public static string ContextKey(this BuildEventContext ctx)
		{
			// For example, NodeId 1 and ProjectContextId 5 give "node_1;project_5".
			return "node_" + ctx.NodeId + ";project_" + ctx.ProjectContextId;
		}
	}

	[ComponentImplementation]
	public class MSBuild_3_5_Selector : IInstanceSelector
	{
		private static readonly MSBuildLoggingKey UNKNOWN = new MSBuildLoggingKey("unknown");

		public MSBuildLoggingKey FromEvent(BuildEventArgs argz)
		{
			BuildEventContext context = argz.BuildEventContext;
			if (!IsValid(context))
			{
				return UNKNOWN;
			}
			ProjectStartedEventArgs projectStarted = argz as ProjectStartedEventArgs;
			if (projectStarted != null)
			{
				BuildEventContext parentContext = projectStarted.ParentProjectBuildEventContext;
				// Comparing the keys prevents a key from being nested under itself.
				if (IsValid(parentContext) && !Equals(parentContext.ContextKey(), context.ContextKey()))
				{
					return new MSBuildLoggingKey(context.ContextKey(), new MSBuildLoggingKey(parentContext.ContextKey()));
				}
			}
			return new MSBuildLoggingKey(context.ContextKey());
		}

		private static bool IsValid(BuildEventContext context)
		{
			// Both null and the framework's Invalid sentinel count as invalid.
			return context != null && !BuildEventContext.Invalid.Equals(context);
		}
	}
}
