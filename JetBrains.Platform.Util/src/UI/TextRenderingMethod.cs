namespace JetBrains.UI
{
  /// <summary>
  /// How text is measured and drawn: through GDI (<see cref="System.Windows.Forms.TextRenderer"/>) or through GDI+ (<see cref="System.Drawing.Graphics"/>).
  /// </summary>
  public enum TextRenderingMethod
  {
    Gdi,
    GdiPlus,
    /// <summary>Plain GDI text output, the same as <see cref="Gdi"/>.</summary>
    RawGdi = Gdi,
  }

  /// <summary>
  /// How <see cref="RenderParams.ExpectedBackgroundColorHint"/> is applied when choosing readable text colors.
  /// </summary>
  public enum ExpectedBackgroundColorHintMode
  {
    Basic,
    Override,
    /// <summary>The hint is a window-like (plain content) background, such as a tree row's.</summary>
    IsWindowLike,
    /// <summary>The hint is the background of the painted item itself.</summary>
    Local,
  }
}
