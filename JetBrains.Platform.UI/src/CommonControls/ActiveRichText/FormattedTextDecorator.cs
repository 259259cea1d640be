/*
 * Builds a new FormattedText by passing every TextPart through an ITextDecorator, keeping the line
 * and part structure and leaving the input untouched. Disable supplies a decorator that resets
 * both colors to the scheme defaults, drops underline and strikeout, and drops any anchor.
 */
using System.Drawing;

namespace JetBrains.CommonControls.ActiveRichText
{
  public static class FormattedTextDecorator
  {
    public interface ITextDecorator
    {
      TextPart DecoratePart(TextPart textPart);
    }

    private class DisableDecorator : ITextDecorator
    {
      public TextPart DecoratePart(TextPart textPart)
      {
        FontInfo info = textPart.FontInfo;
        FontInfo fontInfo = new FontInfo(
          info.FontName, info.FontSize, info.FontStyle & ~FontStyle.Underline &
          ~FontStyle.Strikeout);
        // The four-argument constructor leaves Anchor null, so decorated parts no longer report a
        // link to ActiveText.GetAnchor.
        return new TextPart(fontInfo, "@ForeColor", "@BackColor", textPart.Text);
      }
    }

    public static FormattedText Disable(FormattedText text)
    {
      if (text == null)
      {
        throw new System.ArgumentNullException("text");
      }

      return Decorate(text, new DisableDecorator());
    }

    public static FormattedText Decorate(FormattedText text, ITextDecorator textDecorator)
    {
      if (text == null)
      {
        throw new System.ArgumentNullException("text");
      }
      if (textDecorator == null)
      {
        throw new System.ArgumentNullException("textDecorator");
      }

      // Output arrays mirror the input sizes one to one, so an empty FormattedText stays empty and
      // a line with no parts stays a line with no parts.
      TextLine[] newLines = new TextLine[text.Lines.Count];
      for (int i = 0; i < text.Lines.Count; i++)
      {
        TextLine textLine = text.Lines[i];
        TextPart[] newParts = new TextPart[textLine.Parts.Count];
        for (int j = 0; j < textLine.Parts.Count; j++)
        {
          TextPart textPart = textLine.Parts[j];
          newParts[j] = textDecorator.DecoratePart(textPart);
        }

        newLines[i] = new TextLine(newParts);
      }

      return new FormattedText(newLines);
    }
  }
}
