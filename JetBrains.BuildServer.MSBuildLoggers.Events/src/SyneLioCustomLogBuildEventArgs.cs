/*
 * Defines the provider that hands out services by type, and the serializable abstract base whose
 * subclasses implement DoLogging against it.
 */
using System;
using JetBrains.BuildServer.MSBuildLoggers.Logging;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public interface IServiceProvider
    {
        /// <summary>
        /// Each event resolves its services here on every DoLogging call and caches none of them in
        /// its fields.
        /// </summary>
        T GetService<T>();
    }

    [Serializable]
    public abstract class SyneLioCustomLogBuildEventArgs: ISyneLioCustomLogBuildEventArgs
    {
        public abstract void DoLogging(IServiceProvider services);

        protected internal SyneLioCustomLogBuildEventArgs()
        {
        }
    }
}
