// Stand-in for WPF's System.Windows.FontWeights (PresentationCore) on Mono, which has no WPF: the two weights
// 004's EitherFont picks from.
namespace System.Windows
{
  /// <summary>
  /// The named font weights.
  /// </summary>
  public static class FontWeights
  {
    public static FontWeight Normal
    {
      get { return new FontWeight(400); }
    }

    public static FontWeight Bold
    {
      get { return new FontWeight(700); }
    }
  }
}
