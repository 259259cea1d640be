/*
 * Selects test classes by name, reports emptiness, and derives a strategy for the remaining tests.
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
