using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.NUnitCommon
{
    /// <summary>
    /// <p> 
    /// IProcessTestRunner creates external process to launch 
    /// RunTests or any other external class extending
    /// IProcess (see below)
    /// </p>
    /// </summary>
    public interface IProcessTestRunner: IRunProcess, IPlatfromTypeInfo
    {
        IExecutionHandler GetExecutionHandler();
        /// <summary>
        /// False for wrappers such as AsProcess.
        /// </summary>
        bool IsPureTestRunnerProcess { get; }
    }
}
