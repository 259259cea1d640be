/*
 * Statistics node that stores a key, a name and a fixed TimeSpan, exposed unchanged through Time.
 */
namespace JetBrains.Util
{
  public class StatisticsActivity : StatisticsNode
  {
    private readonly System.TimeSpan myTimeSpan;

    public StatisticsActivity(string key, string name, System.TimeSpan stopwatch) : base(key, name)
    {
      myTimeSpan = stopwatch;
    }

    public System.TimeSpan Time { get { return myTimeSpan; } }
  }
}
