/*
 * Wraps ReaderWriterLockSlim acquisition into disposable scopes for using blocks. Timed overloads
 * throw SynchronizationLockException instead of returning false, and they return an IDisposable
 * built by Disposable.CreateAction. Untimed overloads wait without limit and return a struct that
 * calls the matching Exit method. Each result should be disposed once, on the acquiring thread,
 * because ReaderWriterLockSlim ties held locks to threads.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// A default value holds no lock, so its Dispose does nothing. Otherwise each Dispose call
  /// releases one read hold.
  /// </summary>
  public struct DisposableReadLock : IDisposable
  {
    readonly ReaderWriterLockSlim myLock;

    public DisposableReadLock(ReaderWriterLockSlim @lock)
      : this()
    {
      myLock = @lock;
    }

    public void Dispose()
    {
      if (myLock != null)
        myLock.ExitReadLock();
    }
  }

  /// <summary>
  /// Write-lock counterpart of DisposableReadLock, where a default value releases nothing.
  /// </summary>
  public struct DisposableWriteLock : IDisposable
  {
    readonly ReaderWriterLockSlim myLock;

    public DisposableWriteLock(ReaderWriterLockSlim @lock)
      : this()
    {
      myLock = @lock;
    }

    public void Dispose()
    {
      if (myLock != null)
        myLock.ExitWriteLock();
    }
  }

  // ReSharper disable once InconsistentNaming
  public static class ReaderWriterLockSlimEx
  {
    public static void EnterWriteLock([NotNull] this ReaderWriterLockSlim thіs, TimeSpan time)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (!thіs.TryEnterWriteLock(time))
        throw new SynchronizationLockException(string.Format("The timeout {0} expired waiting for the writer lock.", time));
    }

    [NotNull]
    public static IDisposable UsingWriteLock([NotNull] this ReaderWriterLockSlim thіs, TimeSpan time)
    {
      EnterWriteLock(thіs, time);
      return Disposable.CreateAction(thіs.ExitWriteLock);
    }

    /// <summary>
    /// A null receiver throws NullReferenceException from EnterWriteLock, because there is no
    /// explicit null check.
    /// </summary>
    public static DisposableWriteLock UsingWriteLock([NotNull] this ReaderWriterLockSlim thіs)
    {
      thіs.EnterWriteLock();
      return new DisposableWriteLock(thіs);
    }

    public static void EnterReadLock([NotNull] this ReaderWriterLockSlim thіs, TimeSpan time)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (!thіs.TryEnterReadLock(time))
        throw new SynchronizationLockException(string.Format("The timeout {0} expired waiting for the reader lock.", time));
    }

    /// <summary>
    /// Millisecond variant, where -1 waits indefinitely as with TryEnterReadLock.
    /// </summary>
    public static void EnterReadLock([NotNull] this ReaderWriterLockSlim thіs, int timeoutms)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (!thіs.TryEnterReadLock(timeoutms))
        throw new SynchronizationLockException(string.Format("The timeout {0} expired waiting for the reader lock.", TimeSpan.FromMilliseconds(timeoutms)));
    }

    [NotNull]
    public static IDisposable UsingReadLock([NotNull] this ReaderWriterLockSlim thіs, TimeSpan time)
    {
      EnterReadLock(thіs, time);
      return Disposable.CreateAction(thіs.ExitReadLock);
    }

    public static DisposableReadLock UsingReadLock([NotNull] this ReaderWriterLockSlim thіs)
    {
      thіs.EnterReadLock();
      return new DisposableReadLock(thіs);
    }

    public static void EnterUpgradeableReadLock([NotNull] this ReaderWriterLockSlim thіs, TimeSpan time)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (!thіs.TryEnterUpgradeableReadLock(time))
        throw new SynchronizationLockException(string.Format("The timeout {0} expired waiting for the upgradeable reader lock.", time));
    }

    /// <summary>
    /// An upgradeable hold can later take the write lock; disposing the result releases only the
    /// upgradeable hold.
    /// </summary>
    [NotNull]
    public static IDisposable UsingUpgradeableReadLock([NotNull] this ReaderWriterLockSlim thіs, TimeSpan time)
    {
      EnterUpgradeableReadLock(thіs, time);
      return Disposable.CreateAction(thіs.ExitUpgradeableReadLock);
    }
  }
}
