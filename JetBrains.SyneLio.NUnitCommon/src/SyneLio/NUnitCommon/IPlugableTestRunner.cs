namespace JetBrains.SyneLio.NUnitCommon
{
    /// <remarks>IPlugableTestRunner is designed to launch
    /// plugin to set custom environment and launch some
    /// server-specific environment if needed</remarks>
    public interface IPlugableTestRunner
    {
        /// <returns>exit code</returns>
        int Run();
    }
}
