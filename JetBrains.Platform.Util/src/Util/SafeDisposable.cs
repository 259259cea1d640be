using System;
using System.Threading;

namespace JetBrains.Util
{
  /// <summary>
  /// Frees unmanaged resources exactly once: on Dispose, or by the finalizer when Dispose was
  /// never called. A second Dispose does nothing but log, where <see cref="WarnOnSecondDispose"/> asks so.
  /// </summary>
  public abstract class SafeDisposable : IDisposable
  {
    private int myIsDisposed;

    ~SafeDisposable()
    {
      if (Interlocked.Exchange(ref myIsDisposed, 1) == 0)
        DisposeUnmanagedResources();
    }

    public bool IsDisposed
    {
      get { return myIsDisposed != 0; }
    }

    public void Dispose()
    {
      if (Interlocked.Exchange(ref myIsDisposed, 1) != 0)
      {
        if (WarnOnSecondDispose)
          Logger.LogMessage(LoggingLevel.WARN, "{0} is disposed twice.", GetType().Name);
        return;
      }
      GC.SuppressFinalize(this);
      DisposeUnmanagedResources();
    }

    protected virtual bool WarnOnSecondDispose
    {
      get { return true; }
    }

    protected abstract void DisposeUnmanagedResources();
  }
}
