/*
 * Statistics node whose Value invokes the stored delegate on every read, so the result is never
 * cached.
 */
using System;

namespace JetBrains.Util
{
  public class StatisticsCalculator : StatisticsNode
  {
    private readonly Func<object> myCalculator;

    public StatisticsCalculator(string key, string name, Func<object> calculator)
      : base(key, name)
    {
      myCalculator = calculator;
    }

    public object Value { get { return myCalculator(); } }
  }
}
