/*
 * Supplies IDisposable helpers: one hands a dispose action to TryFinally.Enter_NoFinalize, the
 * other is a shared do-nothing instance.
 */
namespace JetBrains.Util
{
  using System;
  using System.Runtime.InteropServices;
  using JetBrains.DataFlow;

  public static class DisposablesHelper
  {
    [StructLayout(LayoutKind.Auto)]
    private struct EmptyDisposableDummy : IDisposable
    {
      public void Dispose()
      {}
    }

    public static IDisposable CreateDisposable(Action disposeAction)
    {
      return TryFinally.Enter_NoFinalize(disposeAction);
    }
    /// <summary>
    /// The struct is boxed once into this static field, so every user shares that single box.
    /// </summary>
    public static IDisposable EmptyDisposable = new EmptyDisposableDummy();
  }
}
