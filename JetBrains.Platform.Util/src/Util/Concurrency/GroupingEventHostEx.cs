/*
 * Runs an action once through a grouping event host. A nested lifetime is defined under the given
 * one, an event with the requested name and interval is created in it, and FireIncoming is called
 * on it once.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Util.Concurrency
{
  // ReSharper disable once InconsistentNaming
  public static class GroupingEventHostEx
  {
    public static void QueueAtShort([NotNull] this GroupingEventHost thіs, [NotNull] Lifetime lifetime, [NotNull] string name, TimeSpan interval, [NotNull] Action F)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      Lifetimes.Define(lifetime, null, (definition, lifetimeGevent) =>
        {
          var gevent = thіs.CreateEvent(lifetimeGevent, name, interval, () =>
                                                                    {
                                                                      // The nested lifetime is terminated before F runs,
                                                                      // so it has ended even if F throws.
                                                                      definition.Terminate();
                                                                      F();
                                                                    });
          gevent.FireIncoming();
        });
    }
  }
}
