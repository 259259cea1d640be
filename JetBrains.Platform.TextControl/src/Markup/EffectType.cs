namespace JetBrains.TextControl.Markup
{
  /// <summary>
  /// How a highlighter shows its range. The IDE editor's integration names some kinds by the
  /// editor's own terms (None, RawForeground, GutterMark); these name the same kinds.
  /// </summary>
  public enum EffectType
  {
    NONE,
    /// <summary>Only the text's own foreground (a classification in the IDE editor).</summary>
    TEXT,
    BACKGROUND,
    HIGHLIGHT,
    BOX,
    INTENSIVE_BOX,
    SOLID_FRAME,
    DOTTED_FRAME,
    SOLID_OUTLINE,
    DOTTED_OUTLINE,
    SOLID_UNDERLINE,
    DOTTED_UNDERLINE,
    WAVE,
    STRIKEOUT,
    LINE,
    HORIZONTAL_LINE,
    USER_ERROR,
    GUTTER,
    /// <summary>A mark in the gutter (a glyph in the IDE editor).</summary>
    GUTTER_MARK,
    /// <summary>A mark on the error stripe only, not in the editor.</summary>
    ERROR_STRIPE_MARK,

    None = NONE,
    RawForeground = TEXT,
    GutterMark = GUTTER_MARK,
  }
}
