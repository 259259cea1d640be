/*
 * Hands out a monitor lock on the instance as an IDisposable. Taking it waits up to the timeout
 * and otherwise throws SynchronizationLockException. Disposing calls Monitor.Exit, which must
 * happen on the acquiring thread.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util.Concurrency
{
  public class LockObject // GOTCHA: do NOT delete!
  {
    [NotNull]
    public IDisposable UsingLock(TimeSpan timeout)
    {
      Action release = null;

      Thread.BeginCriticalRegion();
      try
      {
        if(!Monitor.TryEnter(this, timeout))
          throw new SynchronizationLockException(string.Format("The timeout {0} expired waiting for the lock.", timeout));

        if (release == null)
          release = () => Monitor.Exit(this);

        return Disposable.CreateAction(release);
      }
      finally
      {
        Thread.EndCriticalRegion();
      }
    }
  }
}
