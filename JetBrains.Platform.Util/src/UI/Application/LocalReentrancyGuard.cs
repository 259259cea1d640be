using System;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.UI.Application
{
  /// <summary>
  /// Implements local reentrancy guard. Local means that the guard does not care
  /// if execution is performed from different threads (actually it's even irrelevant
  /// what this guard is applied to). Thus it can be useful to guarantee no reentrancy
  /// on external events which can be dispatched from any thread. 
  /// </summary>
  /// <remarks>
  /// Suitable to be annotated with <see cref="GuardAttribute"/>.
  /// </remarks>
  public class LocalReentrancyGuard
  {
    private int myHasEntered;

    public bool TryExecute([NotNull] Action action)
    {
      // ReSharper disable ExceptionNotDocumented
      if (action == null)
        throw new ArgumentNullException("action");
      // ReSharper restore ExceptionNotDocumented

      int oldValue = Interlocked.CompareExchange(ref myHasEntered, 1, 0);

      if (oldValue != 0)
        return false;

      try
      {
        action();
        return true;
      }
      finally
      {
        // The flag is reset even when the action throws, so the guard never stays locked.
        myHasEntered = 0;
      }
    }

    /// <summary>
    /// Execute throws where TryExecute would return false.
    /// </summary>
    public void Execute([NotNull] Action action)
    {
      if (!TryExecute(action))
        throw new ApplicationException("This code could not be reentered.");
    }
  }
}
