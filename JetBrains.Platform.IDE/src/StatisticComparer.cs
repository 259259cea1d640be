/*
 * Orders statistics groups by short name and statistics nodes by name, using alphanumeric
 * comparison. The base class is given the two types it handles, and each type gets its own
 * comparison.
 */
using JetBrains.Util;

namespace JetBrains.IDE
{
  internal class StatisticComparer : MultiTypeComparer
  {
    private static readonly AlphanumericComparer AlphanumericComparer = new AlphanumericComparer();

    public StatisticComparer()
      : base(new[] { typeof(StatisticsGroup), typeof(StatisticsNode) })
    {
      Compare<StatisticsNode>(CompareNodes);
      Compare<StatisticsGroup>(CompareGroups);
    }

    private static int CompareGroups(StatisticsGroup x, StatisticsGroup y)
    {
      return AlphanumericComparer.Compare((string)x.ShortName, (string)y.ShortName);
    }

    private static int CompareNodes(StatisticsNode x, StatisticsNode y)
    {
      return AlphanumericComparer.Compare(x.Name, y.Name);
    }
  }
}
