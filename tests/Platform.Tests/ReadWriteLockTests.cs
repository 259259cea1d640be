/*
 * Checks that a writer on another thread cannot take the lock while a reader holds it. Once the
 * read lock is released, the writer gets it and may then take the read lock itself while still
 * writing.
 */
using System.Threading;
using JetBrains.Util.Concurrency;
using Xunit;

namespace Platform.Tests
{
  public class ReadWriteLockTests
  {
    [Fact]
    public void AWriterWaitsForTheReaderAndThenMayAlsoRead()
    {
      var rwlock = new ReentrantWriterPreferenceReadWriteLock();
      bool whileRead = true, afterRead = false;

      rwlock.ReadLock.Acquire();
      var writer = new Thread(() => whileRead = rwlock.WriteLock.TryAcquire(100));
      writer.Start();
      writer.Join();
      rwlock.ReadLock.Release();

      writer = new Thread(() =>
      {
        afterRead = rwlock.WriteLock.TryAcquire(5000);
        if (!afterRead) return;
        rwlock.ReadLock.Acquire();
        rwlock.ReadLock.Release();
        rwlock.WriteLock.Release();
      });
      writer.Start();
      writer.Join();

      Assert.False(whileRead);
      Assert.True(afterRead);
    }
  }
}
