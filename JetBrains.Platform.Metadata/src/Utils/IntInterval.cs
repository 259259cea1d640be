/*
 * Inclusive integer range: Length counts both ends, so From 3 and To 5 give 3, and To below From
 * gives 0.
 */
namespace JetBrains.Metadata.Utils
{
  internal struct IntInterval
  {
    public readonly int From;
    public readonly int To;

    public IntInterval(int from, int to)
    {
      From = from;
      To = to;
    }

    public int Length
    {
      get
      {
        if (To < From)
          return 0;
        return To - From + 1;
      }
    }
  }
}
