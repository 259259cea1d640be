using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Platform.CommonServices.TextControlServices
{
  /// <summary>
  /// The one registry of the process for the shared text view factories. Each registration has a
  /// priority; the factory with the highest one creates the views (of equal ones, the one registered
  /// last). Disposing the registration takes the factory out again.
  /// </summary>
  public sealed class SVsTextViewShimImplementationFactoryService
  {
    private static readonly SVsTextViewShimImplementationFactoryService ourInstance = new SVsTextViewShimImplementationFactoryService();

    private readonly List<KeyValuePair<IVsTextViewShimImplementationFactory, double>> myFactories = new List<KeyValuePair<IVsTextViewShimImplementationFactory, double>>();

    private SVsTextViewShimImplementationFactoryService()
    {
    }

    public static SVsTextViewShimImplementationFactoryService GetInstance()
    {
      return ourInstance;
    }

    [NotNull]
    public IDisposable RegisterVsTextViewShimImplementationFactory([NotNull] IVsTextViewShimImplementationFactory factory, double priority)
    {
      if (factory == null)
        throw new ArgumentNullException("factory");

      var entry = new KeyValuePair<IVsTextViewShimImplementationFactory, double>(factory, priority);
      lock (myFactories)
        myFactories.Add(entry);
      return Disposable.CreateAction(() =>
        {
          lock (myFactories)
            myFactories.Remove(entry);
        });
    }

    /// <summary>
    /// The factory that creates the views now, or <c>null</c> while none is registered.
    /// </summary>
    [CanBeNull]
    public IVsTextViewShimImplementationFactory GetFactory()
    {
      lock (myFactories)
      {
        IVsTextViewShimImplementationFactory best = null;
        double bestPriority = 0;
        foreach (var entry in myFactories)
        {
          if (best == null || entry.Value >= bestPriority)
          {
            best = entry.Key;
            bestPriority = entry.Value;
          }
        }
        return best;
      }
    }
  }
}
