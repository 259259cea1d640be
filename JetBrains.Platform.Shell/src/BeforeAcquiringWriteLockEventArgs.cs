/*
 * Event data for the before-write-lock hook that tells handlers whether a blocking acquire or a
 * try-acquire is under way. Two shared immutable instances cover both cases.
 */
using System;

namespace JetBrains.Application
{
  public class BeforeAcquiringWriteLockEventArgs : EventArgs
  {
    public static readonly BeforeAcquiringWriteLockEventArgs
      AcquireInstance = new BeforeAcquiringWriteLockEventArgs(false), 
      TryAcquireInstance = new BeforeAcquiringWriteLockEventArgs(true);

    public readonly bool IsTryAcquire;

    private BeforeAcquiringWriteLockEventArgs(bool isTryAcquire)
    {
      IsTryAcquire = isTryAcquire;
    }
  }
}
