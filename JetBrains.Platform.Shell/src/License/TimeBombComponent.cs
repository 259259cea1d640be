/*
 * Reports whether the product may start, and turns the verdict negative once a configured period
 * has passed since the build date. Each CreateCanBeStarted call returns a fresh property that
 * starts out affirmative. When a period is configured and asynchronous work is allowed, it also
 * queues a callback on the threading service, either at once or after the remaining time. That
 * callback sets a permanent negative verdict and then calls the ReportBetaExpired hook.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.Application.License
{
  /// <summary>
  /// Component responsible for "time bomb" blown by the product built date.
  /// </summary>
  /// <remarks>
  /// Once the time bomb period has elapsed since the product build date,
  /// the product is reported as unable to run.
  /// </remarks>
  [EnvironmentComponent (Sharing.Product)]
  public class TimeBombComponent : IProductCanBeStarted
  {
    public TimeBombComponent([NotNull] Lifetime lifetime, [NotNull] IThreading invocator, [NotNull] IApplicationDescriptor applicationDescriptor)
    {
      // All three dependencies are checked up front, since the verdict logic later uses each of
      // them.
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (invocator == null) throw new ArgumentNullException("invocator");
      if (applicationDescriptor == null) throw new ArgumentNullException("applicationDescriptor");

      myLifetime = lifetime;
      myInvocator = invocator;
      myApplicationDescriptor = applicationDescriptor;
    }

    protected TimeSpan? TimeBombPeriod
    {
      get
      {
        // A day count of zero or less disables the time bomb. For example, 30 gives a 30-day
        // period.
        if (Defines.NumTimeBombDays <= 0)
          return null;

        return TimeSpan.FromDays(Defines.NumTimeBombDays);
      }
    }

    double IProductCanBeStarted.Priority
    {
      get { return ProductCanBeStartedPriorityThresholds.Licensing; }
    }

    IProperty<ProductCanBeStartedVerdict> IProductCanBeStarted.CreateCanBeStarted(Lifetime lifetime)
    {
      return CreateCanBeStartedCore(lifetime);
    }

    protected virtual IProperty<ProductCanBeStartedVerdict> CreateCanBeStartedCore(Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // The property and the queued callback are bound to the intersection of the caller's
      // lifetime and the component's own.
      return CreateIsNotTimebombed(Lifetimes.CreateIntersection(lifetime, myLifetime));
    }

    /// <summary>
    /// Empty hook for derived classes. It runs from the queued callback after the verdict has
    /// already turned negative.
    /// </summary>
    protected virtual void ReportBetaExpired()
    { }

    [NotNull]
    private IProperty<ProductCanBeStartedVerdict> CreateIsNotTimebombed([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      // With no period, or when asynchronous behavior is prohibited, an affirmative property is
      // returned and nothing is queued, so the verdict never changes.
      if (TimeBombPeriod == null)
        return new Property<ProductCanBeStartedVerdict>(lifetime, "TimeBombComponent::ProductCanRun", ProductCanBeStartedVerdict.Affirmative("Not timebombed."));

      if (JetDispatcher.CurrentDispatcher.IsAsyncBehaviorProhibited)
        return new Property<ProductCanBeStartedVerdict>(lifetime, "TimeBombComponent::ProductCanRun", ProductCanBeStartedVerdict.Affirmative("Timebomb inactive: async behavior prohibited."));

      IProperty<ProductCanBeStartedVerdict> propCanRun = new Property<ProductCanBeStartedVerdict>(lifetime, "TimeBombComponent::ProductCanRun", ProductCanBeStartedVerdict.Affirmative("Timebomb is ticking."));

      Action timeBombDue = delegate
      {
        Logger.LogMessage("TimeBombComponent: the product is shutting down because the time bomb has expired.");

        propCanRun.Value = ProductCanBeStartedVerdict.NegativePermanentByError("This pre-release product version has expired. Please install a more recent pre-release version, or a release version of the product.");

        ReportBetaExpired();
      };

      // apply BuiltOn, clients may emulate that time bomb is an earlier date
      DateTime startTimeBombCycleDate = myApplicationDescriptor.BuiltOn + TimeBombPeriod.Value;

      // Local time is compared with the expiry date. For a build on day D with a 30-day period, a
      // check on day D+10 queues the callback 20 days ahead, while a check on day D+31 queues it
      // immediately.
      DateTime currentTime = DateTime.Now;

      if (currentTime >= startTimeBombCycleDate)
        myInvocator.Queue(lifetime, "TimeBombExpired", timeBombDue);
      else
        myInvocator.QueueAt(lifetime, "TimeBombJustExpired", startTimeBombCycleDate - currentTime, timeBombDue);

      // Returned while still affirmative. Consumers see the negative verdict only once the queued
      // callback has run.
      return propCanRun;
    }

    private readonly Lifetime myLifetime;
    private readonly IThreading myInvocator;
    /// <summary>
    /// Protected, unlike the other two fields, so derived classes can read it.
    /// </summary>
    protected readonly IApplicationDescriptor myApplicationDescriptor;
  }
}
