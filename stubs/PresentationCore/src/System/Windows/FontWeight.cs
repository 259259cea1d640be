// Stand-in for WPF's System.Windows.FontWeight (PresentationCore) on Mono, which has no WPF: the weight as its
// OpenType number and the comparison 004's EitherFont makes, so that the UI's fonts manager can be built.
namespace System.Windows
{
  /// <summary>
  /// The thickness of a typeface, as an OpenType weight (400 normal, 700 bold).
  /// </summary>
  public struct FontWeight
  {
    private readonly int myWeight;

    internal FontWeight(int weight)
    {
      myWeight = weight;
    }

    public static bool operator >=(FontWeight left, FontWeight right)
    {
      return left.myWeight >= right.myWeight;
    }

    public static bool operator <=(FontWeight left, FontWeight right)
    {
      return left.myWeight <= right.myWeight;
    }
  }
}
