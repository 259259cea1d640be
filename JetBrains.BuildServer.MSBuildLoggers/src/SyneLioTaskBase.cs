/*
 * Base for MSBuild tasks that need container services or custom log events, tolerating a missing
 * build engine.
 */
using System;
using JetBrains.Annotations;
using log4net;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public abstract class SyneLioTaskBase : Task
    {
        protected delegate T DoInContainer<T>(IServiceProvider services);
        /// <summary>
        /// Builds a fresh task container for each call and disposes it when the action returns or
        /// throws, so the result must not rely on the container staying alive.
        /// </summary>
        protected T InitializedContainer<T>(DoInContainer<T> action)
        {
            using (var container = new MSBuildTaskContainer(this))
            {
                return action(container);
            }
        }

        public void LogCustomAction([NotNull] ISyneLioCustomLogBuildEventArgs args)
        {
            if (BuildEngine != null)
                BuildEngine.LogCustomEvent(new SyneLioCustomEventProxy(args));
        }

        protected bool ContinueOnErrorInternal
        {
            // True when there is no BuildEngine, otherwise the engine's own setting.
            get { return BuildEngine == null || BuildEngine.ContinueOnError; }
        }
    }
}
