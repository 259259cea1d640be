using System.Threading;

namespace JetBrains.Util.Concurrency
{
  /// <summary>
  /// A light lock that spins instead of blocking, for short critical sections. The thread that holds
  /// it may enter it again; it is free once each Enter has its Exit.
  /// A struct: keep it in a non-readonly field and never copy it.
  /// </summary>
  public struct SpinWaitLock
  {
    private int myOwnerThreadId;
    private int myRecursionCount;

    public void Enter()
    {
      var threadId = Thread.CurrentThread.ManagedThreadId;
      if (myOwnerThreadId == threadId)
      {
        myRecursionCount++;
        return;
      }

      var spinWait = new SpinWait();
      while (Interlocked.CompareExchange(ref myOwnerThreadId, threadId, 0) != 0)
        spinWait.SpinOnce();
      myRecursionCount = 1;
    }

    public void Exit()
    {
      if (myOwnerThreadId != Thread.CurrentThread.ManagedThreadId)
        throw new SynchronizationLockException("The lock is not held by this thread.");

      if (--myRecursionCount == 0)
        Interlocked.Exchange(ref myOwnerThreadId, 0);
    }
  }
}
