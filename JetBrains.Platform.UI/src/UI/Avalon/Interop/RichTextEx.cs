/*
 * Builds a WPF Span from a RichText, adding one inline per formatted part in order and copying
 * that part's font flags, foreground and background colors and effect decoration onto it. With
 * access-key handling on, the first '_' found is dropped and the character after it gets its own
 * underlined run, at most once per call.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using JetBrains.UI.RichText;
using Micro = System.Drawing;
using Pen = System.Windows.Media.Pen;

namespace JetBrains.UI.Avalon.Interop
{
  public static class RichTextEx
  {
    public static Span ToSpan(this RichText.RichText richtext, bool handleAccessKeyCharacter = false)
    {
      var span = new Span();
      // -1 means no '_' has been found yet, so each non-empty part is searched until one contains
      // it.
      int accessPosition = -1;
      var text = richtext.Text;
      foreach (var fragment in richtext.GetFormattedParts())
      {
        // aquire fragment text
        var s = fragment.Text;
        Inline inline = null;
        if (handleAccessKeyCharacter && s.Length != 0)
        {
          // find position of '_' only for 1st portion of text (means once)
          accessPosition = accessPosition == -1 ? s.IndexOf('_') : accessPosition;
          // A '_' at the end of a part has no character after it to underline; the position is set
          // to 0 and that part is added unchanged, with the '_' kept.
          if (accessPosition == s.Length - 1)
            accessPosition = 0;
          else if (accessPosition != -1)
          {
            // Example: "Save _As" with '_' at 5 gives "Save ", an underlined "A" and "s"; the '_'
            // itself is in none of the runs.
            var runBefore = new Run(s.Substring(0, accessPosition));
            var runAccessKey = new Run(s.Substring(accessPosition + 1, 1));
            var runAfter = new Run(s.Substring(accessPosition + 2));
            runAccessKey.TextDecorations.Add(TextDecorations.Underline);
            inline = new Span { Inlines = { runBefore, runAccessKey, runAfter } };

            handleAccessKeyCharacter = false; // skip '_' character replacing only once
          }
        }

        // Style is set on this outer inline, so in the access-key case the three runs take it from
        // their parent span.
        var run = inline ?? new Run(s);
        span.Inlines.Add(run);
        var style = fragment.Style;
        if ((style.FontStyle & Micro.FontStyle.Bold) != 0)
          run.FontWeight = FontWeights.Bold;
        style = fragment.Style;
        if ((style.FontStyle & Micro.FontStyle.Italic) != 0)
          run.FontStyle = FontStyles.Italic;
        style = fragment.Style;
        if ((style.FontStyle & Micro.FontStyle.Underline) != 0)
          run.TextDecorations.Add(TextDecorations.Underline);
        style = fragment.Style;
        if ((style.FontStyle & Micro.FontStyle.Strikeout) != 0)
          run.TextDecorations.Add(TextDecorations.Strikethrough);
        style = fragment.Style;
        Micro.Color color = style.ForegroundColor;
        if (!color.IsEmpty)
          run.Foreground = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        style = fragment.Style;
        Micro.Color color2 = style.BackgroundColor;
        if (!color2.IsEmpty)
          run.Background = new SolidColorBrush(Color.FromArgb(color2.A, color2.R, color2.G, color2.B));
        style = fragment.Style;
        Micro.Color color3 = style.EffectColor;
        // With no effect color the pen stays null and the decoration below is added without a pen.
        Pen pen = null;
        if (!color3.IsEmpty)
          pen = new Pen { Brush = new SolidColorBrush(Color.FromArgb(color3.A, color3.R, color3.G, color3.B)) };
        TextStyle style2 = fragment.Style;
        switch (style2.Effect)
        {
          case TextStyle.EffectStyle.StraightUnderline:
            run.TextDecorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline, Pen = pen });
            break;
          // Wavy underline is rendered as the same straight underline here.
          case TextStyle.EffectStyle.WeavyUnderline:
            run.TextDecorations.Add(new TextDecoration { Location = TextDecorationLocation.Underline, Pen = pen });
            break;
          case TextStyle.EffectStyle.StrikeOut:
            run.TextDecorations
              .Add(new TextDecoration { Location = TextDecorationLocation.Strikethrough, Pen = pen });
            break;
          case TextStyle.EffectStyle.NoEffect:
            break;
          // Any effect value not listed above throws, so a new EffectStyle member needs its own
          // case.
          default:
            throw new InvalidOperationException("Effect.");
        }
      }
      return span;
    }
  }
}
