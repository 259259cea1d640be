namespace JetBrains.UI.RichText
{
  /// <summary>
  /// One run of a <see cref="RichText"/>: a piece of text drawn in one style.
  /// </summary>
  public struct RichString
  {
    private readonly string myText;
    private readonly TextStyle myStyle;

    public RichString(string text, TextStyle style)
    {
      myText = text ?? "";
      myStyle = style;
    }

    public string Text
    {
      get { return myText ?? ""; }
    }

    public TextStyle Style
    {
      get { return myStyle; }
    }

    public override string ToString()
    {
      return Text;
    }
  }
}
