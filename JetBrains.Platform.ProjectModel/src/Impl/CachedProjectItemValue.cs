/*
 * Caches one value computed from a project item and recomputes it lazily in GetValue when the
 * solution's modification timestamp changes. If a custom timestamp function is given, a change in
 * that item-level timestamp also triggers a recompute. A non-null initial value is stamped with
 * the current timestamps, so it is served until one of them moves. ResetValue forces the next read
 * to recompute.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class CachedProjectItemValue<TProjectItem, TValue>
    where TProjectItem : IProjectItem
    where TValue : class
  {
    /// <summary>
    /// int.MinValue marks "never evaluated", so the first GetValue evaluates unless the solution
    /// timestamp itself equals int.MinValue.
    /// </summary>
    private int myModificationTimestamp = int.MinValue;
    private TValue myValue;
    private readonly TProjectItem myProjectItem;
    private readonly Func<TProjectItem, TValue> myEvaluateFunc;
    private readonly SolutionElement mySolution;
    private readonly Func<TProjectItem, int> myCustomTimestamp;
    private int myCustomModificationTimestamp = int.MinValue;

    public CachedProjectItemValue([NotNull] SolutionElement solutionElement, [NotNull] TProjectItem projectItem, Func<TProjectItem, TValue> evaluateFunc, 
      TValue initialValue = null, Func<TProjectItem, int> customTimestamp = null)
    {
      myCustomTimestamp = customTimestamp;
      myEvaluateFunc = evaluateFunc;
      myProjectItem = projectItem;
      mySolution = solutionElement;
      if (initialValue != null)
      {
        myValue = initialValue;
        myModificationTimestamp = mySolution.ModificationTimestamp;
        if (myCustomTimestamp != null)
          myCustomModificationTimestamp = myCustomTimestamp(projectItem);
      }
    }

    public TValue GetValue()
    {
      // Example: after a read at solution stamp 5 and custom stamp 2, a read at 5/2 returns the
      // cache. A read at 5/3 re-evaluates and stores only the custom 3, and a read at 6
      // re-evaluates and restamps both.
      if (mySolution.ModificationTimestamp == myModificationTimestamp)
      {
        if (myCustomTimestamp != null)
        {
          int timestamp = myCustomTimestamp(myProjectItem);
          if (myCustomModificationTimestamp == timestamp)
            return myValue;
          else
          {
            myValue = myEvaluateFunc(myProjectItem);
            myCustomModificationTimestamp = timestamp;
          }
        }
        else
          return myValue;
      }
      else
      {
        myValue = myEvaluateFunc(myProjectItem);
        if (myCustomTimestamp != null)
          myCustomModificationTimestamp = myCustomTimestamp(myProjectItem);

        myModificationTimestamp = mySolution.ModificationTimestamp;
      }
      return myValue;
    }

    public void ResetValue()
    {
      myModificationTimestamp = int.MinValue;
      myValue = null;
    }
  }
}
