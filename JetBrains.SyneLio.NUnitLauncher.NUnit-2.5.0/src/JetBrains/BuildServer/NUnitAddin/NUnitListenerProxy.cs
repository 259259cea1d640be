/*
 * Base class that passes each NUnit EventListener callback to the Listener a subclass supplies,
 * and skips the call when Listener returns null. BeforeRunStarted runs before the run-start notice
 * is passed on, and AfterRunFinished runs after the result overload of RunFinished. Both hooks run
 * even when Listener is null. The exception overload of RunFinished does not call
 * AfterRunFinished. Listener is read again on every callback, so a subclass may change or clear it
 * between events.
 */
using NUnit.Core;

namespace JetBrains.BuildServer.NUnitAddin
{
  public abstract class NUnitListenerProxy : EventListener
  {
    public void RunStarted(string name, int testCount)
    {
      BeforeRunStarted();
      if (Listener == null)
        return;
      Listener.RunStarted(name, testCount);
    }

    public void RunFinished(TestResult result)
    {
      if (Listener != null)
        Listener.RunFinished(result);
      AfterRunFinished();
    }

    public void RunFinished(System.Exception exception)
    {
      if (Listener == null)
        return;
      Listener.RunFinished(exception);
    }

    public void TestStarted(TestName testName)
    {
      if (Listener == null)
        return;
      Listener.TestStarted(testName);
    }

    public void SuiteStarted(TestName testName)
    {
      if (Listener == null)
        return;
      Listener.SuiteStarted(testName);
    }

    public void UnhandledException(System.Exception exception)
    {
      if (Listener == null)
        return;
      Listener.UnhandledException(exception);
    }

    public void TestOutput(TestOutput testOutput)
    {
      if (Listener == null)
        return;
      Listener.TestOutput(testOutput);
    }

    public void TestFinished(TestResult result)
    {
      if (Listener == null)
        return;
      Listener.TestFinished(result);
    }

    public void SuiteFinished(TestResult result)
    {
      if (Listener == null)
        return;
      Listener.SuiteFinished(result);
    }

    protected abstract void BeforeRunStarted();
    protected abstract void AfterRunFinished();

    protected abstract EventListener Listener { get; }
  }
}
