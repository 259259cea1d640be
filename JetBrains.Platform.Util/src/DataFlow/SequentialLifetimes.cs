/*
 * Keeps at most one child lifetime of a parent alive at a time. Starting the next one terminates
 * the current one first, and terminating the parent terminates the current one.
 * EternalLifetime.Definition stands for "no current lifetime".
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  public class SequentialLifetimes
  {
    private readonly Lifetime myParentLifetime;
    [NotNull] private LifetimeDefinition myCurrentLifetime = EternalLifetime.Definition;

    public SequentialLifetimes([NotNull] Lifetime lifetime)
    {
      // Assigned before the null check, but the constructor still throws on null.
      myParentLifetime = lifetime;
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      lifetime.AddAction(() => SetCurrentLifetime(EternalLifetime.Definition));
    }

    public void Next([NotNull] Action<Lifetime> FNext)
    {
      if (FNext == null) throw new ArgumentNullException("FNext");
      DefineNext((definition, lifetime) => FNext(lifetime));
    }

    public void DefineNext([NotNull] Action<LifetimeDefinition, Lifetime> FNext)
    {
      if (FNext == null) throw new ArgumentNullException("FNext");
      // The previous lifetime ends before the new one is defined, so its termination actions run
      // before FNext starts.
      SetCurrentLifetime(EternalLifetime.Definition);
      SetCurrentLifetime(Lifetimes.Define(myParentLifetime, null, FNext));
    }

    public void TerminateCurrent()
    {
      SetCurrentLifetime(EternalLifetime.Definition);
    }

    private void SetCurrentLifetime(LifetimeDefinition lifetimeToSet)
    {
      // The atomic swap means each definition is taken out by one caller only. Errors from
      // terminating it are logged and not rethrown.
      var existing = Interlocked.Exchange(ref myCurrentLifetime, lifetimeToSet);
      try
      {
        existing.Terminate();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
  }
}
