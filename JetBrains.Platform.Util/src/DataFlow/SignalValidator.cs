using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.DataFlow
{
  /// <SUMMARY>
  /// Provides helper methods for enforcing signal contraints.
  /// </SUMMARY>
  /// <REMARKS>
  /// Just like <see cref="PropertyValidator">PropertyValidators</see>, signal validators are refinements - they're designed to make
  /// it explicit whether modifications are appropriate for a given signal without having to register a dedicated
  /// event sink.
  /// </REMARKS>
  /// <SEE CREF="PropertyValidator"/>

  public static class SignalValidator
  {
    public static ISignal<TValue> EnsureReadonly<TValue>([NotNull] this ISignal<TValue> signal, [NotNull] Lifetime lifetime, [CanBeNull] ReadonlyToken token)
    {
      if (signal == null)
        throw new ArgumentNullException("signal");

      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // Every failure, including a signal that does not support read-only locks, is logged and
      // swallowed; the signal is returned either way, so a chain never breaks here.
      try
      {
        var @interface = signal as IReadOnlyPrecondition;
        if (@interface == null)
          throw new InvalidOperationException("This signal does not support readonly validators.");

        // A null token makes this call return without locking; see LockReadOnly.
        @interface.LockReadOnly(lifetime, token);
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }

      return signal;
    }

    /// <summary>
    /// Inhibits firing the signal from anything other than the current <paramref name="token">readonly lock</paramref>.
    /// </summary>
    [NotNull]
    public static SimpleSignal EnsureReadonly([NotNull] this SimpleSignal signal, [NotNull] Lifetime lifetime, [CanBeNull] ReadonlyToken token)
    {
      // The cast assumes SimpleSignal is an ISignal<bool>.
      EnsureReadonly((ISignal<bool>) signal, lifetime, token);
      return signal;
    }

    public static ISignal<TValue> EnsureThisThread<TValue>([NotNull] this ISignal<TValue> signal, [NotNull] Lifetime lifetime)
    {
      if (signal == null)
        throw new ArgumentNullException("signal");

      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // As with EnsureReadonly, a failure is logged rather than thrown, so the caller gets no
      // indication that the affinity was not set.
      try
      {
        var @interface = signal as IThreadAffinityPrecondition;
        if (@interface == null)
          throw new InvalidOperationException("This signal does not support thread affinity validators.");

        // The affinity binds to the thread that calls this method.
        @interface.AffineToThread(lifetime, Thread.CurrentThread);
      }
      catch (Exception exception)
      {
        Logger.LogException(exception);
      }

      return signal;
    }

    /// <summary>
    /// Establishes a thread affinity precondition on the signal; it may still be raised from other threads, but it may
    /// only be raised on <see cref="Thread.CurrentThread">this thread</see> until the <paramref name="lifetime"/>
    /// terminates.
    /// </summary>
    [NotNull]
    public static SimpleSignal EnsureThisThread([NotNull] this SimpleSignal signal, Lifetime lifetime)
    {
      EnsureThisThread((ISignal<bool>) signal, lifetime);
      return signal;
    }
  }
}
