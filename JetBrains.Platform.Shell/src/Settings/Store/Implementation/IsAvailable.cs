/*
 * Supplies availability checks that decide, for a data context, whether something applies: one
 * wraps an arbitrary predicate, and two shared singletons answer true or false without looking at
 * the context. The singletons also act as optimizations. Each can create an empty group, and
 * callers add items to it with TryAddItem, which accepts only items whose availability is the same
 * kind of singleton. EvaluateItems then copies every item of an always-group into the caller's
 * list, while a never-group adds nothing.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation {
  public class IsAvailable : IIsAvailable {
    [NotNull] public static readonly IIsAvailable Always = new Everavailable();
    [NotNull] public static readonly IIsAvailable Never = new Neveravailable();
    [NotNull] private readonly Func<IDataContext, bool> myFIsAvailable;

    public IsAvailable([NotNull] Func<IDataContext, bool> FIsAvailable) {
      if (FIsAvailable == null) throw new ArgumentNullException("FIsAvailable");

      myFIsAvailable = FIsAvailable;
    }

    /// <summary>
    /// Rejects a null context before calling the predicate, and returns the predicate's result
    /// unchanged.
    /// </summary>
    bool IIsAvailable.IsAvailable([NotNull] IDataContext context) {
      if (context == null) throw new ArgumentNullException("context");

      return myFIsAvailable(context);
    }

    [NotNull]
    public static IIsAvailable Create([NotNull] Func<IDataContext, bool> FIsAvailable) {
      return new IsAvailable(FIsAvailable);
    }

    private class Everavailable : IIsAvailableOptimization {
      bool IIsAvailable.IsAvailable(IDataContext context) {
        return true;
      }

      IIsAvailableOptimizedGroup IIsAvailableOptimization.CreateEmptyGroup() {
        return new OptimizationGroup();
      }

      private class OptimizationGroup : IIsAvailableOptimizedGroup {
        [NotNull] private object[] myItems = EmptyArray<object>.Instance;

        bool IIsAvailableOptimizedGroup.TryAddItem(Lifetime lifetime, object item, IIsAvailable availability) {
          // Any other availability, including a predicate-based one, is refused, so the caller
          // must place that item elsewhere.
          if (availability is Everavailable == false) return false;
          // The add and remove actions are paired on the lifetime, so the item leaves the group
          // when the lifetime ends. Each change assigns a new array to the field rather than
          // editing the old one.
          lifetime.AddBracket(() => myItems = ArrayUtil.Add(myItems, item), () => myItems = ArrayUtil.Remove(myItems, item));
          return true;
        }

        void IIsAvailableOptimizedGroup.EvaluateItems(System.Collections.IList items, IDataContext context) {
          if (myItems.Length == 0) return;

          for (var i = 0; i < myItems.Length; i++)
            items.Add(myItems[i]);
        }

        System.Collections.Generic.IEnumerable<object> IIsAvailableOptimizedGroup.Items {
          get { return myItems; }
        }
      }
    }

    private class Neveravailable : IIsAvailableOptimization {
      bool IIsAvailable.IsAvailable(IDataContext context) {
        return false;
      }

      IIsAvailableOptimizedGroup IIsAvailableOptimization.CreateEmptyGroup() {
        return new OptimizationGroup();
      }

      private class OptimizationGroup : IIsAvailableOptimizedGroup {
        [NotNull] private object[] myItems = EmptyArray.GetInstance<object>();

        bool IIsAvailableOptimizedGroup.TryAddItem(Lifetime lifetime, object item, IIsAvailable availability) {
          if (availability is Neveravailable == false) return false;
          lifetime.AddBracket(() => myItems = ArrayUtil.Add(myItems, item), () => myItems = ArrayUtil.Remove(myItems, item));
          return true;
        }

        /// <summary>
        /// Never-available items are kept only so that Items can list them; evaluation contributes
        /// none.
        /// </summary>
        void IIsAvailableOptimizedGroup.EvaluateItems(System.Collections.IList items, IDataContext context) {}

        System.Collections.Generic.IEnumerable<object> IIsAvailableOptimizedGroup.Items {
          get { return myItems; }
        }
      }
    }
  }
}
