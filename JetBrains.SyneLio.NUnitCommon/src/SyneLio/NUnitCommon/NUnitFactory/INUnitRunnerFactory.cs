namespace JetBrains.SyneLio.NUnitCommon.NUnitFactory
{
    /// <summary>
    /// Runner factory of an NUnit plug-in; the launcher collects it with the other test runner
    /// factories.
    /// </summary>
    public interface INUnitRunnerFactory : ITestRunnerFactory
    {
    }
}
