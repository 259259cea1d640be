/*
 * Mutable holder for the exit code passed to AfterFinish.
 */
namespace JetBrains.SyneLio.NUnitCommon
{
    public interface IAfterFinishArguments
    {
        int ExitCode { get; set; }
    }
}
