/*
 * Renders a rich-text block as a wrapping WPF TextBlock for tooltips, keeping line breaks and each
 * part's colors and bold, italic and underline styles. The text color comes from the given theme
 * color when it resolves to a Color. Otherwise the block uses a live reference to the screen-tip
 * text brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JetBrains.UI.Avalon;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.RichText;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal static class ToolTipUtil
  {
    public static UIElement CreateUIElement(RichTextBlock block, ThemeColor foregroundColorResourceKey = null)
    {
      var textBlock = new TextBlock {TextWrapping = TextWrapping.Wrap};
      bool isFirstLine = true;
      foreach (var line in block.Lines)
      {
        // The flag adds a LineBreak only between lines, so three lines give two breaks and a block
        // with no lines gives an empty TextBlock.
        if (!isFirstLine)
          textBlock.Inlines.Add(new LineBreak());

        isFirstLine = false;
        foreach (var text in line.GetFormattedParts())
        {
          Inline inline = new Run {Text = text.Text};
          // Color.Empty means the part sets no color. The brushes go on the Run itself, before any
          // style wrapper is put around it.
          if (text.Style.ForegroundColor != System.Drawing.Color.Empty)
            inline.Foreground = new SolidColorBrush(text.Style.ForegroundColor.ToWPF());
          if (text.Style.BackgroundColor != System.Drawing.Color.Empty)
            inline.Background = new SolidColorBrush(text.Style.BackgroundColor.ToWPF());
          // Bold wraps first, then Italic, then Underline outermost, so a bold italic part becomes
          // Italic(Bold(Run)).
          if ((text.Style.FontStyle & System.Drawing.FontStyle.Bold) != 0)
            inline = new Bold(inline);
          if ((text.Style.FontStyle & System.Drawing.FontStyle.Italic) != 0)
            inline = new Italic(inline);
          if ((text.Style.FontStyle & System.Drawing.FontStyle.Underline) != 0)
            inline = new Underline(inline);
          textBlock.Inlines.Add(inline);
        }
      }

      // Choose foreground
      if (foregroundColorResourceKey == null)
        textBlock.SetResourceReference(TextBlock.ForegroundProperty, "VsBrush.ScreenTipText");
      else
      {
        // A resolved Color is copied once into a fixed brush and does not follow later theme
        // changes. SetResourceReference stays linked to the resource, so it is also used when the
        // key is missing or is not a Color.
        var themeData = textBlock.TryFindResource(foregroundColorResourceKey);
        if (themeData is System.Windows.Media.Color)
          textBlock.Foreground = new SolidColorBrush((System.Windows.Media.Color)themeData);
        else
          textBlock.SetResourceReference(TextBlock.ForegroundProperty, "VsBrush.ScreenTipText");
      }
      return textBlock;
    }
  }
}
