/*
 * Lists the possible outcomes of a test run: success, failure, ignored or an exception error.
 */
namespace JetBrains.SyneLio.NUnitLauncher
{
  public enum TestRunResult
  {
    Success,
    Failed,
    Ignored,
    ExceptionErrored
  }
}
