/*
 * Exposes one operation, FlushStack, which FlowEvent calls before reporting a flow.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
    public interface IMSBuildLogFilter
    {
        void FlushStack();
    }
}
