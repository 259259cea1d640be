/*
 * Receives test start and finish notifications keyed by test name.
 */
namespace JetBrains.SyneLio.NUnitCommon
{
    public interface ITestListener
    {
        void TestStarted(string name);
        void TestFinished(string name);
    }
}
