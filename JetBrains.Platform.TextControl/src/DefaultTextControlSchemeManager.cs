/*
 * Base for text control scheme managers, where subclasses supply the current scheme and the editor
 * colours. GetReadonlyScheme derives a read-only look from whatever GetScheme returns: it turns
 * off current-line highlighting, sets ReadOnly, swaps the background for ReadonlyBackground while
 * keeping font, foreground and effect, and paints the caret in that same background colour.
 */
using System.Drawing;

using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  public abstract class DefaultTextControlSchemeManager
  {
    [NotNull] private readonly IColorThemeManager myThemeManager;

    public readonly ISimpleSignal ColorsChanged = new SimpleSignal("ColorsChanged");

    protected DefaultTextControlSchemeManager([NotNull] Lifetime lifetime, [NotNull] IColorThemeManager themeManager)
    {
      myThemeManager = themeManager;
    }

    /// <summary>
    /// Returns the fixed simple scheme, which does not depend on the colour theme.
    /// </summary>
    public TextControlScheme GetNonthemedScheme()
    {
      return TextControlScheme.SIMPLE_TEXT_CONTROL;
    }

    public TextControlScheme GetReadonlyScheme()
    {
      TextControlScheme scheme = GetScheme();
      scheme.HighlightCurrentLine = false;
      scheme.ReadOnly = true;
      scheme.Attributes = new TextAttributes(scheme.Attributes.FontAttributes, scheme.Attributes.Color,
        ReadonlyBackground, scheme.Attributes.Effect);
      // Because the caret is drawn in the read-only background colour, it does not stand out from
      // the text area.
      scheme.CaretColor = ReadonlyBackground;
      return scheme;
    }
    
    public abstract TextControlScheme GetScheme();
    public abstract void SetScheme(TextControlScheme scheme);

    public abstract Color ReadonlyBackground { get; }
    public abstract Color CodeEditorBackground { get; }
    public abstract Color CodeEditorForeground { get; }
    public abstract Color CommentColor { get; }
    public abstract Color PreprocessorKeywordColor { get; }
    public abstract Color KeywordColor { get; }
    public abstract Color StringColor { get; }
    public abstract Color MethodColor { get; }
    public abstract Color ParameterColor { get; }
    public abstract Color TypeColor { get; }
  }
}
