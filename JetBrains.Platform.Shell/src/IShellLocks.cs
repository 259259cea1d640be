using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Application
{
  /// <summary>
  /// The shell-wide read/write lock with its threading services: readers share the lock, one writer
  /// excludes them, and both are reentrant on their thread.
  /// </summary>
  public interface IShellLocks : IThreading
  {
    bool IsReadAccessAllowed { get; }
    bool IsReadLockHeld { get; }
    bool IsWriteLockHeld { get; }
    bool IsWriteLockRequested { get; }

    void AcquireReadLock();
    void AcquireWriteLock();
    void ReleaseReadLock();
    void ReleaseWriteLock();
    bool TryAcquireReadLock(int timeout);
    bool TryAcquireWriteLock(int timeout);
    void RestoreWriteLock();
    void TransferWriteLock(System.Threading.Thread anotherThread);

    event MethodInvoker BeforeAcquiringReadLock;
    event EventHandler<BeforeAcquiringWriteLockEventArgs> BeforeAcquiringWriteLock;

    [NotNull] IDisposable UsingReadLock();
    [NotNull] IDisposable UsingWriteLock();
  }
}
