/*
 * Statistics node holding a fixed integer count, set at construction and read through Count.
 */
namespace JetBrains.Util
{
  public class StatisticsCounter : StatisticsNode
  {
    private readonly int myCount;

    public StatisticsCounter(string key, string name, int value) : base(key, name)
    {
      myCount = value;
    }

    public int Count { get { return myCount; } }
  }
}
