using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  /// <summary>
  /// Eases <see cref="ReaderWriterLock" /> acquisition and release.
  /// </summary>
  public static class ReaderWriterLockHelper
  {
    /// <summary>
    /// Gets the disposable wrapper for reader lock.
    /// </summary>
    /// <param name="readerWriterLock"> The lock. </param>
    /// <returns> The disposable wrapper for reader lock. </returns>
    public static DisposeReaderLock GetReaderLock([NotNull] this ReaderWriterLock readerWriterLock)
    {
      // Blocks without limit; the returned struct must be disposed on the same thread to release
      // the lock.
      readerWriterLock.AcquireReaderLock(Timeout.Infinite);
      return new DisposeReaderLock(readerWriterLock);
    }

    /// <summary>
    /// Gets the disposable wrapper for writer lock.
    /// </summary>
    /// <param name="readerWriterLock"> The lock. </param>
    /// <returns> The disposable wrapper for writer lock. </returns>
    public static DisposeWriterLock GetWriterLock(
      [NotNull] this ReaderWriterLock readerWriterLock)
    {
      readerWriterLock.AcquireWriterLock(Timeout.Infinite);
      return new DisposeWriterLock(readerWriterLock);
    }

    /// <summary>
    /// Upgrades current thread to write lock.
    /// </summary>
    /// <param name="readerWriterLock"> The lock. </param>
    /// <returns> The cookie that will be disposed to downgrade to read lock. </returns>
    public static IDisposable UpgradeToWriterLock(this ReaderWriterLock readerWriterLock)
    {
      // The thread must already hold a reader lock. Disposing the result restores that reader lock
      // rather than releasing it.
      LockCookie cookie = readerWriterLock.UpgradeToWriterLock(Timeout.Infinite);

      return Disposable.CreateAction(() => readerWriterLock.DowngradeFromWriterLock(ref cookie));
    }

    /// <summary>
    /// Disposable wrapper for <see cref="ReaderWriterLock" />'s reader lock.
    /// </summary>
    public struct DisposeReaderLock : IDisposable
    {
      [NotNull] private readonly ReaderWriterLock myLock;

      /// <summary>
      /// Initializes a new instance of <see cref="DisposeReaderLock" /> class.
      /// </summary>
      /// <param name="lock"> The lock. </param>
      public DisposeReaderLock([NotNull] ReaderWriterLock @lock)
      {
        myLock = @lock;
      }

      #region Implementation of IDisposable
      /// <summary>
      /// Releases reader lock.
      /// </summary>
      public void Dispose()
      {
        myLock.ReleaseReaderLock();
      }
      #endregion
    }

    /// <summary>
    /// Disposable wrapper for <see cref="ReaderWriterLock" />'s writer lock.
    /// </summary>
    public struct DisposeWriterLock : IDisposable
    {
      [NotNull] private readonly ReaderWriterLock myLock;

      /// <summary>
      /// Initializes a new instance of <see cref="DisposeWriterLock" /> class.
      /// </summary>
      /// <param name="lock"> The lock. </param>
      public DisposeWriterLock([NotNull] ReaderWriterLock @lock)
      {
        myLock = @lock;
      }

      #region Implementation of IDisposable

      /// <summary>
      /// Releases writer lock.
      /// </summary>
      public void Dispose()
      {
        myLock.ReleaseWriterLock();
      }
      #endregion
    }
  }
}
