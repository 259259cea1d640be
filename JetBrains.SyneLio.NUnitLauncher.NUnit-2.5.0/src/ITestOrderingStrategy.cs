/*
 * Picks test classes by name and yields a strategy for the rest.
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
    public interface ITestOrderingStrategy
    {
        bool RunClass(string name);
        bool IsEmpty { get; }
        ITestOrderingStrategy ForAllOtherTests();
    }
}
