/*
 * Collects wall-clock milliseconds and call counts per key in static hashtables shared by all
 * callers. StartTimer and StopTimer nest: only the outermost pair for a key measures time, while
 * every start adds to the call count. Dump prints totals at or above a threshold, and Clear resets
 * all four tables.
 */
using System;
using System.Collections;

namespace JetBrains.Util
{
  /// <summary>
  /// ProfileUtil is a Simple Perfomance Timing System.
  /// It allows you to get simple timing infomration
  /// by simply: StartTimer(xxx); ... StopTimer(xxx);
  /// and to Dump all timings in console with
  /// single method Dump(minimalTime).
  ///
  /// Re-StartTimer()/StopTimer() are ok.
  /// </summary>
  public class ProfileUtil
  {
    static Hashtable ourClock = new Hashtable();
    static Hashtable ourStartTimes = new Hashtable();
    /// <summary>
    /// Nesting depth per key; a missing or null entry means the timer for that key is not running.
    /// </summary>
    static Hashtable ourWorkingTimers = new Hashtable();
    static Hashtable ourCallCounter = new Hashtable();

    public static void Clear()
    {
      ourClock.Clear();
      ourStartTimes.Clear();
      ourWorkingTimers.Clear();
      ourCallCounter.Clear();
    }

    public static void Dump(double minimalTime)
    {
      foreach (object key in ourClock.Keys)
      {
        double time = (double)ourClock[key];
        if (time >= minimalTime)
          Console.WriteLine("Elapsed time for " + key + " = " + time + "ms (" + ourCallCounter[key] + " calls)");
      }
    }

		public static void StartTimer(object key)
    {
      object entry;
      entry = ourWorkingTimers[key];
      if (entry != null)
        ourWorkingTimers[key] = ((int)entry)+1;
      else
      {
        ourWorkingTimers[key] = 1;
        // The start time is taken only at depth one, so nested starts do not restart the
        // measurement.
        ourStartTimes[key] = DateTime.Now;
      }

      // Nested starts are counted too: Start, Start, Stop, Stop on one key gives one measured
      // interval and 2 calls.
      entry = ourCallCounter[key];
      if (entry != null)
        ourCallCounter[key] = ((int) entry) + 1;
      else
        ourCallCounter[key] = 1;
    }

    public static void StopTimer(object key)
    {
      object entry = ourWorkingTimers[key];
      // A stop without a matching start is ignored.
      if (entry == null)
        return;

      int raised = (int)entry;
      if (raised > 1)
      {
        ourWorkingTimers[key] = (raised - 1);
        return;
      }
      
      // Storing null has the same effect as removing the entry, because the indexer returns null
      // either way and TimerWorks reports false.
      ourWorkingTimers[key] = null;      
      entry = ourStartTimes[key];
      if (entry is DateTime)
      {
        TimeSpan delta = DateTime.Now - (DateTime)entry;
        ourStartTimes[key] = null;
        // Intervals add up across runs, so runs of 5 ms and 7 ms give 12 ms.
        if (!ourClock.ContainsKey(key))
          ourClock[key] = delta.TotalMilliseconds;
        else
        {
          double existing = (double)ourClock[key];
          ourClock[key] = existing + delta.TotalMilliseconds;
        }
      }
    }
    public static bool TimerWorks(object key)
    {
      return ourWorkingTimers[key] != null;
    }
  }
}
