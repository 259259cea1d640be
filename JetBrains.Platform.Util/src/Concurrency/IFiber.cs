using System;

namespace JetBrains.Concurrency
{
  /// <summary>
  /// A cooperative thread of execution: runs only when another yields to it.
  /// </summary>
  public interface IFiber : IDisposable
  {
    bool IsCompleted { get; }
    bool IsPrimary { get; }
    void YieldTo();
  }
}
