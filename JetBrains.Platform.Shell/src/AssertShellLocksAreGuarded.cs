/*
 * For the component's lifetime, handlers are attached to the shell locks' read-lock and write-lock
 * acquisition events. Each acquisition made on the reentrancy guard's dispatcher thread asserts
 * that the guard is held. Both handlers are detached when the lifetime ends.
 */
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application
{
  [EnvironmentComponent(Sharing.Common)]
  internal sealed class AssertShellLocksAreGuarded
  {
    public AssertShellLocksAreGuarded(Lifetime lifetime, IShellLocks locks)
    {
      var reega = locks.ReentrancyGuard;

      var FAssertGuardedLock = new System.Windows.Forms.MethodInvoker(() =>
      {
        // Acquisitions from any other thread skip the assertion.
        if (reega.Dispatcher.CheckAccess())
          reega.AssertGuarded();
      });

      var FOnBeforeAcquiringWriteLock = new System.EventHandler<BeforeAcquiringWriteLockEventArgs>(
        (_, __) => FAssertGuardedLock());

      lifetime.AddBracket(() => locks.BeforeAcquiringReadLock += FAssertGuardedLock,
        () => locks.BeforeAcquiringReadLock -= FAssertGuardedLock);

      lifetime.AddBracket(() => locks.BeforeAcquiringWriteLock += FOnBeforeAcquiringWriteLock,
        () => locks.BeforeAcquiringWriteLock -= FOnBeforeAcquiringWriteLock);
    }
  }
}
