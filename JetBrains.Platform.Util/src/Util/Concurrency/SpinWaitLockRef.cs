/*
 * Holds a SpinWaitLock in a class so one lock can be shared by reference. Push enters it and
 * returns a struct whose Dispose exits it, for use in using blocks.
 */
using System;

namespace JetBrains.Util.Concurrency
{
  public class SpinWaitLockRef
  {
    private SpinWaitLock myLock;

    public void Enter()
    {
      myLock.Enter();
    }
    
    public void Exit()
    {
      myLock.Exit();
    }

    public SpinWaitLockRefDispose Push()
    {
      return new SpinWaitLockRefDispose(this);
    }

    public struct SpinWaitLockRefDispose : IDisposable
    {
      private readonly SpinWaitLockRef myOwner;

      public SpinWaitLockRefDispose(SpinWaitLockRef owner)
      {
        myOwner = owner;
        myOwner.Enter();
      }

      public void Dispose()
      {
        myOwner.Exit();
      }
    }
  }
}
