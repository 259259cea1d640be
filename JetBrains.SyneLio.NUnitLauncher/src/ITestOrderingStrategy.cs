/*
 * Declares a strategy that decides which test classes run and what remains.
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
