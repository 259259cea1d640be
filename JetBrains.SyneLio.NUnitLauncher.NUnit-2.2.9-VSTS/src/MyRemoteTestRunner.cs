/*
 * Threaded NUnit runner whose test output and events reach the caller's listener through a queue
 * drained by MyEventPump.
 */
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class MyRemoteTestRunner : ProxyTestRunner
	{
    public MyRemoteTestRunner() : base(new ThreadedTestRunner(new SimpleTestRunner()))
    {
    }

    public override TestResult[] Run(EventListener foreignListener, string[] testNames)
    {
      QueuingEventListener myQueuingListener = new QueuingEventListener();

      TestContext.Out = new EventListenerTextWriter(
          myQueuingListener, TestOutputType.Out);
      TestContext.Error = new EventListenerTextWriter(
          myQueuingListener, TestOutputType.Error);
      // The pump is disposed after base.Run returns but before the result is handed back, so every
      // queued event has reached foreignListener first.
      using (new MyEventPump(foreignListener, myQueuingListener.Events))
      {
        // Perform actual test run
        return base.Run(myQueuingListener, testNames);
      }
    }
  }
}
