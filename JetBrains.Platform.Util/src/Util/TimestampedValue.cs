/*
 * Caches the evaluator's result and re-runs it on a read once at least updatePeriod has passed
 * since the last run; starting from DateTime.MinValue makes the first read evaluate, and a zero
 * period evaluates on every read.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Util
{
  public class TimestampedValue<T>
  {
    public TimestampedValue([NotNull] Func<T> evaluator, TimeSpan updatePeriod)
    {
      if (evaluator == null) throw new ArgumentNullException("evaluator");
      myEvaluator = evaluator;
      myUpdatePeriod = updatePeriod;
      myLastEvaluated = DateTime.MinValue;
    }

    private T myValue;
    private DateTime myLastEvaluated;

    private readonly TimeSpan myUpdatePeriod;
    private readonly Func<T> myEvaluator;

    public T Value
    {
      get
      {
        // Uses local wall-clock time, so a clock change moves the next re-evaluation.
        if (DateTime.Now - myLastEvaluated >= myUpdatePeriod)
        {
          myValue = myEvaluator();
          myLastEvaluated = DateTime.Now;
        }
        return myValue;
      }
    }
  }
}
