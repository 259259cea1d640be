/*
 * Keeps a live collection of options-page view factories, each entry holding a component
 * container, a priority and an availability test on a data context. GetFactoryFunction picks one
 * available entry under the read lock. It returns a delegate that creates instances of requested
 * types from that entry's container. Those instances are tied to a lifetime that ends when either
 * the entry is removed or the caller's lifetime ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
namespace JetBrains.UI.Options
{
  [ShellComponent]
  public class OptionsPageViewFactoryManager
  {
    public readonly ICollectionEvents<FactoryEntry> Factories;
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;

    public OptionsPageViewFactoryManager(Lifetime lifetime, IShellLocks locks)
    {
      myLifetime = lifetime;
      myLocks = locks;

      Factories = new CollectionEvents<FactoryEntry>(lifetime, "OptionsPageViewFactoryManager.Factories");
    }

    [NotNull, Guard(Rgc.Guarded)]
    public Func<Type, object> GetFactoryFunction([NotNull] Lifetime lifetime, [NotNull] IDataContext dc,
      [NotNull] IEnumerable<object> injections)
    {
      // Callers must be in a guarded context; the assertion logs otherwise.
      myLocks.LogAssertGuarded();

      // Ascending order means the smallest Priority wins. For example, available entries with 1
      // and 0.5 yield the 0.5 entry. If no entry is available, First throws with the given
      // message.
      var factory = myLocks.ExecuteWithReadLock(
        () =>
          Factories
            .OrderBy(fc => fc.Priority)
            .Where(fc => fc.IsAvailable(dc))
            .First("There are no option page view factories available to serve the request."));

      Lifetime factoryComponentLifetime = Factories.GetLifetimeOfItem(myLifetime, factory);

      // The intersection ends as soon as either the factory entry's lifetime or the caller's
      // lifetime ends.
      var lifetimeRetval = Lifetimes.CreateIntersection(factoryComponentLifetime,
        lifetime);

      // Injections are enumerated again on every call, so the delegate sees the sequence as it
      // stands at that moment.
      Func<Type, object> FRetval = t =>
        FactoryComponentContainer.CreateInstance(lifetimeRetval, t, factory.FactoryContainer, injections.ToArray());

      lifetimeRetval.AddAction(() => FRetval = t => { throw new ObjectDisposedException("FactoryFunction", "The factory function lifetime has ended."); });

      return FRetval;
    }

    public class FactoryEntry
    {
      [NotNull] public readonly IComponentContainer FactoryContainer;
      /// <summary>
      /// Lower values are preferred by GetFactoryFunction.
      /// </summary>
      public readonly double Priority;
      [NotNull] public readonly Func<IDataContext, bool> IsAvailable;

      public FactoryEntry([NotNull] IComponentContainer factoryContainer, double priority, [NotNull] Func<IDataContext, bool> isAvailable)
      {
        if (factoryContainer == null)
          throw new ArgumentNullException("factoryContainer");
        if (isAvailable == null)
          throw new ArgumentNullException("isAvailable");

        FactoryContainer = factoryContainer;
        Priority = priority;
        IsAvailable = isAvailable;
      }
    }
  }
}
