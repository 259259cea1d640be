/*
 * Checks which IFlowIdGenerator the task's service container provides. It logs the implementation
 * type, and logs an error if that type is AgentFlowAwareFlowIdGeneratorImpl.
 */
using System;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.SyneLio.Utils;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [Serializable]
    [GenerateTaskUsage]
    public class SyneLioContainerTest : SyneLioTaskBase
    {
        public override bool Execute()
        {
            return InitializedContainer(delegate(IServiceProvider services)
            {
                IFlowIdGenerator generator = services.GetService<IFlowIdGenerator>();
                Log.LogMessage("IFlowIdGenerator is " + generator.GetType());
                if (generator is AgentFlowAwareFlowIdGeneratorImpl)
                {
                    Log.LogError("Task should not use AgentFlowAwareFlowIdGeneratorImpl");
                }
                // Returns true in both cases, so a wrong generator shows up only through the
                // logged error.
                return true;
            });
        }
    }
}
