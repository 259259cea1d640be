using System;
using System.ComponentModel;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Threading
{
  // ReSharper disable once InconsistentNaming
  public static class ReentrancyGuardEx
  {
    /// <summary>
    /// Queues given action in case of reentrancy. Self-releasing.
    /// </summary>
    public static void Queue([NotNull] this ReentrancyGuard thіs, [NotNull] Lifetime lifetime,
                             [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (name == null)
        throw new ArgumentNullException("name");
      if (F == null)
        throw new ArgumentNullException("F");

      LifetimeEx.AssertIsAlive(lifetime);

      Lifetimes.Define(lifetime, null, (definition, lifetimeOnQueue) =>
        {
          Action reclaimable = null;
          // F is reachable only while the nested lifetime lives, so terminating the outer lifetime
          // drops F even though the queued item stays.
          lifetimeOnQueue.AddBracket(() => reclaimable = F, () => reclaimable = null);

          thіs.Queue(name, () =>
            {
              // F is captured before Terminate, because termination clears reclaimable through the
              // bracket.
              var workAction = reclaimable;

              // GOTCHA: Reclaim right now since disposal could be postponed until f's end
              definition.Terminate();
              reclaimable = null;

              if (workAction != null)
                workAction();
            });
        }, logger: null);
    }

    /// <summary>
    /// Invokes provided action. In case of reentrancy queues given action. Self-releasing.
    /// </summary>
    public static bool ExecuteOrQueue([NotNull] this ReentrancyGuard thіs, [NotNull] Lifetime lifetime, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      LifetimeEx.AssertIsAlive(lifetime);

      // Runs F now when not re-entrant; otherwise queues it on a lifetime-bound copy. Returns
      // whether F ran immediately.
      var result = thіs.TryExecute(name, F);
      if (!result)
        Queue(thіs, lifetime, name, F);
      return result;
    }

    /// <summary>
    /// Invokes provided action synchronously, if async behavior is prohibited by dispatcher.
    /// Otherwise invokes provided action. In case of reentrancy queues given action.
    /// Self-releasing.
    /// </summary>
    /// <returns>true if action was executed synchronously</returns>
    public static bool ExecuteOrQueueEx([NotNull] this ReentrancyGuard thіs, [NotNull] Lifetime lifetime, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      // When async behaviour is prohibited, F runs inline even on re-entry, and the lifetime is
      // neither checked nor used.
      if (thіs.Dispatcher.IsAsyncBehaviorProhibited)
      {
        // ReSharper disable once PossibleNullReferenceException
        thіs.AssertGuarded();
        F();
        return true;
      }

      return ExecuteOrQueue(thіs, lifetime, name, F);
    }

    /// <summary>
    /// Invokes provided action synchronously, if async behavior is prohibited by dispatcher.
    /// Otherwise invokes provided action. In case of reentrancy queues given action.
    /// Not self-releasing: use this method when it is necessary not to reclaim queued action if lifetime is terminated.
    /// </summary>
    /// <returns>true if action was executed synchronously</returns>
    public static bool ExecuteOrQueueEx([NotNull] this ReentrancyGuard thіs, [NotNull, Localizable(false)] string name, [NotNull] Action F)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (thіs.Dispatcher.IsAsyncBehaviorProhibited)
      {
        // ReSharper disable once PossibleNullReferenceException
        thіs.AssertGuarded();
        F();
        return true;
      }

      // The queued F stays alive regardless of any lifetime.
      return thіs.ExecuteOrQueue(name, F);
    }
  }
}
