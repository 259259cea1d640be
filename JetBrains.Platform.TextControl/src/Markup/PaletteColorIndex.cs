namespace JetBrains.TextControl.Markup
{
  /// <summary>
  /// An index into the system palette that high contrast themes draw with; a highlighter
  /// registration names it for its foreground or background in such a theme.
  /// </summary>
  public enum PaletteColorIndex
  {
  }
}
