// Stand-in for WPF's System.Windows.FontStyle (PresentationCore) on Mono, which has no WPF: the style and the
// equality 004's EitherFont tests, so that the UI's fonts manager can be built.
namespace System.Windows
{
  /// <summary>
  /// Normal, oblique or italic.
  /// </summary>
  public struct FontStyle
  {
    private readonly int myStyle;

    internal FontStyle(int style)
    {
      myStyle = style;
    }

    public static bool operator ==(FontStyle left, FontStyle right)
    {
      return left.myStyle == right.myStyle;
    }

    public static bool operator !=(FontStyle left, FontStyle right)
    {
      return !(left == right);
    }

    public override bool Equals(object obj)
    {
      return obj is FontStyle && this == (FontStyle) obj;
    }

    public override int GetHashCode()
    {
      return myStyle;
    }
  }
}
