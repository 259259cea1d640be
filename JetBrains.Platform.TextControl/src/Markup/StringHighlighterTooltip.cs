/*
 * Answers every tooltip request with one fixed string, whatever highlighter is asked about; the
 * rich form wraps it and uses empty text when the string is null.
 */
using JetBrains.UI.RichText;

namespace JetBrains.TextControl.Markup
{
  public class StringHighlighterTooltip : IHighlighterTooltipProvider
  {
    private readonly string myString;

    public StringHighlighterTooltip(string s)
    {
      myString = s;
    }


    public string GetTooltip(IHighlighter highlighter)
    {
      return myString;
    }

    public RichTextBlock GetRichTooltip(IHighlighter highlighter)
    {
      return new RichTextBlock(GetTooltip(highlighter) ?? "");
    }

    public string GetTooltipForErrorStripe(IHighlighter highlighter)
    {
      return myString;
    }
  }
}
