/*
 * Forwards each NUnit run event to the listener returned by the derived Listener property, and
 * drops the event when that property is null. Derived classes supply two hooks: one runs before
 * RunStarted is forwarded, and the other runs after a RunFinished that carries a result.
 */
using NUnit.Core;

namespace JetBrains.BuildServer.NUnitAddin
{
  public abstract class NUnitListenerProxy : EventListener
  {
    public void RunStarted(string name, int testCount)
    {
      // The hook runs before forwarding, so it can prepare whatever Listener returns, and it runs
      // even when Listener is null.
      BeforeRunStarted();
      if (Listener != null) Listener.RunStarted(name, testCount);
    }

    public void RunFinished(TestResult result)
    {
      if (Listener != null) Listener.RunFinished(result);
      // Runs after forwarding; the exception overload of RunFinished never calls this hook.
      AfterRunFinished();
    }

    public void RunFinished(System.Exception exception)
    {
      if (Listener != null) Listener.RunFinished(exception);
    }

    public void TestStarted(TestName testName)
    {
      if (Listener != null) Listener.TestStarted(testName);
    }

    public void SuiteStarted(TestName testName)
    {
      if (Listener != null) Listener.SuiteStarted(testName);
    }

    public void UnhandledException(System.Exception exception)
    {
      if (Listener != null) Listener.UnhandledException(exception);
    }

    public void TestOutput(TestOutput testOutput)
    {
      if (Listener != null) Listener.TestOutput(testOutput);
    }

    public void TestFinished(TestResult result)
    {
      if (Listener != null)
      {
        Listener.TestFinished(result);
      }
    }

    public void SuiteFinished(TestResult result)
    {
      if (Listener != null)
      {
        Listener.SuiteFinished(result);
      }
    }

    protected abstract void BeforeRunStarted();
    protected abstract void AfterRunFinished();
    /// <summary>
    /// Read again on every event, so its value may change between calls; while it is null, nothing
    /// is forwarded.
    /// </summary>
    protected abstract EventListener Listener { get; }
  }
}
