/*
 * Contract for an object that logs itself using services fetched from a provider.
 */
namespace JetBrains.BuildServer.MSBuildLoggers
{
    public interface ISyneLioCustomLogBuildEventArgs
    {
        void DoLogging(IServiceProvider services);
    }
}
