/*
 * Extension helpers around IProgressIndicator: null-tolerant variants that do nothing, return null
 * or return an empty disposable when the indicator is null, sub-progress creation, and start/stop
 * bracketing. The collection helpers all pass through ForEachWithProgressImpl. It starts the
 * indicator with the item count, names the task, reports "i of n" for each item and stops the
 * indicator when the loop ends, even on an exception. The public overloads differ only in how each
 * item uses its one unit and in whether cancellation throws.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Application.Progress
{
  public static class ProgressIndicatorExtensions
  {
    /// <summary>
    /// One unit of the parent indicator. Each collection item, and each default sub-progress, takes
    /// this share, so n items fill a parent started with n units.
    /// </summary>
    private const double DefaultProgressFraction = 1;

    public static void Advance([NotNull] this IProgressIndicator progress)
    {
      progress.Advance(1);
    }

    public static void Advance(
      [NotNull] this IProgressIndicator progressParent,
      double fUnitsInParentIndicator,
      [InstantHandle, NotNull] Action<IProgressIndicator> funcAdvanceSubprogress)
    {
      if (progressParent == null) throw new ArgumentNullException("progressParent");
      if (funcAdvanceSubprogress == null) throw new ArgumentNullException("funcAdvanceSubprogress");

      // The sub-indicator stands for fUnitsInParentIndicator units of the parent, for example 0.5
      // of a parent started with 10. The using block disposes it after the callback, also when the
      // callback throws.
      using (var subProgress = CreateSubProgress(progressParent, fUnitsInParentIndicator))
        funcAdvanceSubprogress((subProgress));
    }

    public static void CheckForInterrupt([CanBeNull] this IProgressIndicator progress)
    {
      // A null indicator never reports cancellation, so callers may pass null when no progress is
      // tracked.
      if (progress != null && progress.IsCanceled)
        throw new ProcessCancelledException();
    }

    public static void SafeAdvance([CanBeNull] this IProgressIndicator progress, double units)
    {
      if (progress != null)
        progress.Advance(units);
    }

    [CanBeNull]
    public static IProgressIndicator CreateSubProgress([CanBeNull] this IProgressIndicator progressParent, double fUnitsInParentIndicator)
    {
      // A null parent yields null rather than a no-op indicator, so callers must use null-tolerant
      // helpers such as SafeAdvance on the result.
      return progressParent == null ? null : new SubProgressIndicator(progressParent, fUnitsInParentIndicator);
    }

    [NotNull]
    public static IProgressIndicator CreateSubProgress([NotNull] this IProgressIndicator progressParent)
    {
      return CreateSubProgress(progressParent, DefaultProgressFraction);
    }

    private static void ForEachWithProgressImpl<T>([NotNull] this ICollection<T> collection, [NotNull]
      IProgressIndicator progress, [NotNull] string taskname, bool throwOnCancel, [NotNull] Action<IProgressIndicator, T> handler)
    {
      if (progress == null) throw new ArgumentNullException("progress");
      if (taskname == null) throw new ArgumentNullException("taskname");
      if (collection == null) throw new ArgumentNullException("collection");
      if (handler == null) throw new ArgumentNullException("handler");

      // Start(collection.Count) runs now and Stop runs when the bracket is disposed, so the
      // indicator is stopped even when a handler throws or cancellation throws. An empty
      // collection starts with zero units and stops at once.
      using (Disposable.CreateBracket(() => progress.Start(collection.Count), progress.Stop))
      {
        progress.TaskName = taskname;
        int i = 0;
        foreach (var item in collection)
        {
          i++;
          // The counter is 1-based: the third of 10 items shows "3 of 10".
          progress.CurrentItemText = string.Format("{0} of {1}", i, collection.Count);
          var item1 = item;
          handler(progress, item1);
          // Cancellation is checked only after the handler returns, so the current item always
          // finishes. The remaining items are skipped either by throwing ProcessCancelledException
          // or by leaving the loop quietly; Stop still runs in both cases.
          if (progress.IsCanceled)
          {
            if (throwOnCancel)
              throw new ProcessCancelledException();
            break;
          }
        }
      }
    }

    public static void ForEachWithProgress<T>([NotNull] this ICollection<T> collection, [NotNull] IProgressIndicator progress, [NotNull] string taskname, bool throwOnCancel, [NotNull] Action<T, IProgressIndicator> handler)
    {
      // Each item gets its own sub-indicator worth one parent unit, so the handler can report
      // finer progress inside that unit. With n items the parent, started with n units, is full
      // after the last one.
      collection.ForEachWithProgressImpl(progress, taskname, throwOnCancel, (startedProgress, t) => startedProgress.Advance(DefaultProgressFraction, subPi => handler(t, subPi)));
    }

    public static void ForEachWithProgress<T>([NotNull] this ICollection<T> collection, [NotNull] IProgressIndicator progress, [NotNull] string taskname, [NotNull] Action<T, IProgressIndicator> handler)
    {
      // Same as the overload above, but cancellation never throws; the loop just ends.
      collection.ForEachWithProgressImpl(progress, taskname, false, (startedProgress, t) => startedProgress.Advance(DefaultProgressFraction, subPi => handler(t, subPi)));
    }

    public static void ForEachWithProgress<T>([NotNull] this ICollection<T> collection, [NotNull] IProgressIndicator progress, [NotNull] string taskname, bool throwOnCancel, [NotNull] Action<T> handler)
    {
      collection.ForEachWithProgressImpl(progress, taskname, throwOnCancel, (startedProgress, t) =>
        {
          // The unit is counted before the handler runs, so the bar shows an item as done while it
          // is still being processed.
          startedProgress.Advance();
          handler(t);
        });
    }

    public static void ForEachWithProgress<T>([NotNull] this ICollection<T> collection, [NotNull] IProgressIndicator progress, [NotNull] string taskname, [NotNull] Action<T> handler)
    {
      // Cancellation ends the loop silently here.
      collection.ForEachWithProgressImpl(progress, taskname, false, (startedProgress, t) =>
        {
          startedProgress.Advance();
          handler(t);
        });
    }

    [NotNull]
    public static List<TResult> SelectWProgress<TSource, TResult>([NotNull] this ICollection<TSource> source, [NotNull] IProgressIndicator progress, [NotNull] string taskname, [NotNull] Func<TSource, TResult> selector)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (selector == null) throw new ArgumentNullException("selector");

      // Capacity is the source count. Because cancellation ends the loop without throwing, the
      // list may hold fewer results than the source has items. A null progress or task name is
      // rejected inside ForEachWithProgressImpl.
      var result = new List<TResult>(source.Count);
      source.ForEachWithProgress(progress, taskname, item => result.Add(selector(item)));

      return result;
    }

    public static void Start([NotNull] this IProgressIndicator progress, int totalWorkUnits, [NotNull] string sTaskName)
    {
      if (progress == null) throw new ArgumentNullException("progress");
      if (sTaskName == null) throw new ArgumentNullException("sTaskName");

      progress.TaskName = sTaskName;
      progress.Start(totalWorkUnits);
    }

    public static IProgressIndicator StartProgress([NotNull] this IProgressIndicator progress, int totalWorkUnits)
    {
      if (progress == null) throw new ArgumentNullException("progress");
      
      // Returns the same indicator so the call can be chained.
      progress.Start(totalWorkUnits);

      return progress;
    }

    public static void Cancel([NotNull] this IProgressIndicatorModel progress)
    {
      if (progress == null) throw new ArgumentNullException("progress");

      progress.IsCanceled.Value = true;
    }

    public static IProgressIndicator StartProgress([NotNull] this IProgressIndicator progress, int totalWorkUnits, [NotNull] string taskName)
    {
      if (progress == null) throw new ArgumentNullException("progress");

      // Goes through the Start extension above, which rejects a null task name.
      progress.Start(totalWorkUnits, taskName);

      return progress;
    }

    public static void StartStop([NotNull] this IProgressIndicator progress, int totalWorkUnits, [NotNull] string taskName, [NotNull] Action action)
    {
      if (progress == null) throw new ArgumentNullException("progress");
      if (taskName == null) throw new ArgumentNullException("taskName");
      if (action == null) throw new ArgumentNullException("action");

      progress.TaskName = taskName;
      progress.Start(totalWorkUnits);
      try
      {
        action();
      }
      finally
      {
        // Stop in finally pairs the Start above with a Stop, even when the action throws.
        progress.Stop();
      }
    }

    public static IProgressIndicator Total([NotNull] this IProgressIndicator progress, string taskName, int total)
    {
      if (progress == null) throw new ArgumentNullException("progress");

      // Unlike Start, this method does not reject a null task name.
      progress.TaskName = taskName;
      progress.Start(total);
      return progress;
    }

    public static IDisposable SafeTotal([CanBeNull] this IProgressIndicator progress, int total)
    {
      return progress.SafeTotal("", total);
    }

    public static IDisposable SafeTotal([CanBeNull] this IProgressIndicator progress, string taskName, int total)
    {
      // For a null indicator a no-op disposable is returned. Otherwise the started indicator
      // itself is handed back as the IDisposable, so what disposal does is up to the indicator.
      return progress == null? Disposable.Empty : progress.Total(taskName, total);
    }

    public static IDisposable Step([NotNull] this IProgressIndicator progress, int stepSize)
    {
      if (progress == null) throw new ArgumentNullException("progress");

      // The step is applied only when the returned object is disposed, for example at the end of a
      // using block, so the bar advances after the guarded work completes.
      return Disposable.CreateAction(() => progress.Advance(stepSize));
    }

    public static IDisposable SafeStep([CanBeNull] this IProgressIndicator progress, int stepSize)
    {
      // A null indicator gets an empty disposable, so a using block still works and does nothing
      // on exit.
      return progress == null ? Disposable.Empty : Disposable.CreateAction(() => progress.Advance(stepSize));
    }
  }
}
