/*
 * Lists the three outcomes a test run can be given: succeeded, failed or ignored.
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
  public enum TestRunResult
  {
    Success,
    Failed,
    Ignored
  }
}
