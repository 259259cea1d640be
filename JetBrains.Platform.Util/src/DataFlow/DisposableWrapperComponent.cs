/*
 * Lets any IDisposable be held as a Component: disposing the component explicitly disposes the
 * wrapped object, while finalizer-driven disposal leaves it alone.
 */
namespace JetBrains.DataFlow
{
  using System;
  using System.ComponentModel;

  public class DisposableWrapperComponent : Component
  {
    private readonly IDisposable myDisposable;

    public DisposableWrapperComponent(IDisposable myDisposable)
    {
      this.myDisposable = myDisposable;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        myDisposable.Dispose();
    }
  }
}
