/*
 * Represents one item and its availability condition as a group that accepts repeated
 * registrations of that same pair. Each accepted registration keeps the item present for its
 * lifetime. Evaluation adds the item to the output list only while some registration is live and
 * the condition holds for the given data context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Settings.Store.Implementation
{
  public class DefaultIsAvailableOptimizedGroup : IIsAvailableOptimizedGroup
  {
    readonly object myItem;
    readonly IIsAvailable myAvailability;
    /// <summary>
    /// Holds either no elements or exactly the one item, so Items yields the item only while a
    /// registration is live.
    /// </summary>
    object[] myItemArrayWhenPresent = EmptyArray<object>.Instance;
    int myAddCount;

    public DefaultIsAvailableOptimizedGroup([NotNull] object item, [NotNull] IIsAvailable availability)
    {
      if (item == null) throw new ArgumentNullException("item");
      if (availability == null) throw new ArgumentNullException("availability");

      myItem = item;
      myAvailability = availability;
    }

    bool IIsAvailableOptimizedGroup.TryAddItem(Lifetime lifetime, object item, IIsAvailable availability)
    {
      // Only the same item with an equal availability can join this group; any other pair is
      // refused with false.
      if (!Equals(item, myItem) || !Equals(myAvailability, availability))
        return false;

      // A count of live additions is kept, and the array is cleared only when the last of them
      // ends.
      lifetime.AddBracket(() => { if (myAddCount++ == 0) myItemArrayWhenPresent = new object[] { myItem }; }, () => { if (--myAddCount == 0) myItemArrayWhenPresent = EmptyArray<object>.Instance; });
      return true;
    }

    void IIsAvailableOptimizedGroup.EvaluateItems(IList items, IDataContext context)
    {
      if (myItemArrayWhenPresent.Length > 0
        && myAvailability.IsAvailable(context))
        items.Add(myItem);
    }

    IEnumerable<object> IIsAvailableOptimizedGroup.Items {
      get { return myItemArrayWhenPresent; }
    }
  }
}
