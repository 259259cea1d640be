/*
 * Declares a contract that decides by name whether a test class runs.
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
