/*
 * Base for objects that own disposables. Registered IDisposable instances are disposed in reverse
 * registration order; other objects, including null, are ignored.
 */
using System;
using System.Collections;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class DisposableHandler : IDisposable
  {
    private readonly ArrayList myDisposables = new ArrayList();

    protected void RegisterDisposable(object o)
    {
      var disposable = o as IDisposable;
      if (disposable != null)
        myDisposables.Add(disposable);
    }

    public virtual void Dispose()
    {
      var tmp = new ArrayList(myDisposables);
      tmp.Reverse();
      foreach (IDisposable d in tmp)
        d.Dispose();

      myDisposables.Clear();
    }

  }
}
