/*
 * Callbacks invoked before a test process starts and after it finishes.
 */
using JetBrains.Annotations;

namespace JetBrains.SyneLio.NUnitCommon
{
    public interface IExecutionHandler
    {
        void BeforeStart();
        void AfterFinish([NotNull]IAfterFinishArguments argz);
    }
}
