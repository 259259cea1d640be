// Stand-in for WPF's System.Windows.FontStyles (PresentationCore) on Mono, which has no WPF: the two styles
// 004's EitherFont picks from.
namespace System.Windows
{
  /// <summary>
  /// The named font styles.
  /// </summary>
  public static class FontStyles
  {
    public static FontStyle Normal
    {
      get { return new FontStyle(0); }
    }

    public static FontStyle Italic
    {
      get { return new FontStyle(2); }
    }
  }
}
