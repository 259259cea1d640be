/*
 * Entry point that MSBuild loads as a logger. Initialize builds a private container, resolves the
 * logger implementation and hands it the event source plus a callback that reads the current
 * Verbosity. Shutdown disposes the container.
 */
using log4net;
using JetBrains.Container;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using JetBrains.BuildServer.CommonLoggers.Messages;
using System;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [Serializable]
    public class MSBuildLogger : Logger
    {

        private MSBuildContainer myContainer;
        public override void Initialize(IEventSource eventSource)
        {
            myContainer = new MSBuildContainer();
            LogManager
                .GetLogger(GetType())
                .InfoFormat("Starting from MSBuild listener");
            myContainer.GetService<ISyneLioPendingBlockFlusher>(); //Eager initialization
            var instance = myContainer.GetService<MSBuildLoggerImpl>();
            LogManager.GetLogger(GetType()).InfoFormat("MSBuild Logger created");

            // Passing a lambda rather than the value lets each check see later Verbosity changes.
            instance.Init(()=>Verbosity, eventSource);
            LogManager.GetLogger(GetType()).InfoFormat("MSBuild Logger initialized");
        }

        public override void Shutdown()
        {
            var container = myContainer;
            if (container != null)
            {
                // Cleared before disposing, so a second Shutdown does nothing.
                myContainer = null;
                container.Dispose();
            }
            base.Shutdown();
        }
    }
}
