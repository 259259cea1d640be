/*
 * The three outcomes a test result is reduced to for reporting.
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
  public enum TestRunResult
  {
    Success,
    Failed,
    Ignored,
  }
}
