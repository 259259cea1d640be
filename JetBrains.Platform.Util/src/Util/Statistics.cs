/*
 * Offers a statistics API whose members record nothing: Allocate hands every caller the same
 * shared instance, the collections are shared static dictionaries created empty, and HasBreakpoint
 * is always false. Methods marked Conditional("NEVER") are dropped from calling code at compile
 * time unless the caller defines NEVER, so even their arguments are not evaluated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class Statistics
  {
    /// <summary>
    /// The one instance both Allocate overloads return.
    /// </summary>
    private static readonly Statistics Empty = new Statistics();

    public Statistics() { }

    public IDictionary<string, int> Counters { get { return EmptyCounters; } }
    public IDictionary<string, Func<object>> Calculators { get { return EmptyCalculators; } }

    public Dictionary<string, TimeSpan> Activities { get { return EmptyActivities; } }

    /// <summary>
    /// Returns the shared DataFlow.Disposable.Empty instead of suspending anything.
    /// </summary>
    public IDisposable Suspend()
    {
      return DataFlow.Disposable.Empty;
    }

    [System.Diagnostics.Conditional("NEVER")]
    public void Resume() { }

    /// <summary>
    /// The key is ignored; e.g. SlruCache's per-type allocation gets this same instance.
    /// </summary>
    public static Statistics Allocate(string key) { return Empty; }

    public static Statistics Allocate(Type type)
    {
      return Empty;
    }

    public static IEnumerable<StatisticsNode> Enumerate()
    {
      return EmptyList<StatisticsNode>.InstanceList;
    }

    public static bool HasBreakpoint(string key, string name)
    {
      return false;
    }

    [System.Diagnostics.Conditional("NEVER")]
    public static void ToggleBreakpoint(string key, string name) { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Calculate(string name, Func<object> calculator) { }

    /// <summary>
    /// Returns a cookie whose Dispose does nothing, so callers can still wrap work in using blocks.
    /// </summary>
    public StatisticsActivityCookie Activity(string name) { return new StatisticsActivityCookie(); }


    public struct StatisticsActivityCookie : IDisposable
    {
      public void Dispose() { }
    }

    [System.Diagnostics.Conditional("NEVER")]
    [StringFormatMethod("format")]
    public void DecrementFormat(string format, params object[] args) { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Decrement(string name) { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Decrement(string name, int value) { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Increment(string name) { }

    [StringFormatMethod("format")]
    [System.Diagnostics.Conditional("NEVER")]
    public void IncrementFormat(string format, params object[] args) { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Increment(string name, int value) { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Clear() { }

    [System.Diagnostics.Conditional("NEVER")]
    public static void ClearAll() { }

    [System.Diagnostics.Conditional("NEVER")]
    public void Dump(TextWriter writer) { }

    /// <summary>
    /// Single instances shared by every Statistics object through Counters, Calculators and
    /// Activities.
    /// </summary>
    private static readonly IDictionary<string, int> EmptyCounters = new Dictionary<string, int>();
    private static readonly IDictionary<string, Func<object>> EmptyCalculators = new Dictionary<string, Func<object>>();
    private static readonly Dictionary<string, TimeSpan> EmptyActivities = new Dictionary<string, TimeSpan>();
  }
}
