/*
 * Adds two operations to JetHashSet: adding an element only for the span of a lifetime, and
 * splitting the difference between two sets into added and removed elements.
 */
#region Using Directives

using System.Linq;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

#endregion

namespace System.Collections.Generic
{
  public static class JetHashSetExtensions
  {
    public static void Add<T>(this JetHashSet<T> set, Lifetime lifetime, T value)
    {
      // The lifetime gets a pair of actions: one adds the value to the set, the other removes it
      // again.
      lifetime.AddBracket(() => set.Add(value), () => set.Remove(value));
    }

    public static void Compare<T>(this JetHashSet<T> oldSet, JetHashSet<T> newSet, out JetHashSet<T> addedItems, out JetHashSet<T> removedItems)
    {
      // Both result sets take oldSet's comparer. Each membership test uses the Contains of the set
      // being checked, so it follows that set's comparer. Example: old {1,2} and new {2,3} give
      // added {3} and removed {1}.
      addedItems = new JetHashSet<T>(oldSet.Comparer);
      removedItems = new JetHashSet<T>(oldSet.Comparer);
      addedItems.AddRange(newSet.Where(s => !oldSet.Contains(s)));
      removedItems.AddRange(oldSet.Where(s => !newSet.Contains(s)));
    }
  }
}
