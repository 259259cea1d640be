/*
 * Attached properties that draw a TextBlock's SourceText with the first case-insensitive match of
 * SearchText given the HighlightBrush background. A change to any of the three properties on a
 * TextBlock rebuilds its Inlines from scratch as up to three Runs: the text before the match, the
 * match, and the text after. A shared static flag makes nested rebuilds return early while Inlines
 * are being replaced. Other targets store the values but nothing is drawn.
 */
namespace JetBrains.UI.Controls.Misc
{
  using System;
  using System.Collections.Generic;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Media;

  using JetBrains.Annotations;
  using JetBrains.Util;

  public static class TextSearchHighlighting
  {
    public static readonly DependencyProperty SearchTextProperty =
      DependencyProperty.RegisterAttached
        ("SearchText", typeof(string), typeof(TextSearchHighlighting),
         new PropertyMetadata(null, OnChange));

    public static void SetSearchText(DependencyObject target, string value)
    {
      target.SetValue(SearchTextProperty, value);
    }

    public static string GetSearchText(DependencyObject target)
    {
      return (string) target.GetValue(SearchTextProperty);
    }


    public static readonly DependencyProperty HighlightBrushProperty =
      DependencyProperty.RegisterAttached
        ("HighlightBrush", typeof(Brush), typeof(TextSearchHighlighting),
         new PropertyMetadata(Brushes.Yellow, OnChange));

    public static void SetHighlightBrush(DependencyObject target, Brush value)
    {
      target.SetValue(HighlightBrushProperty, value);
    }

    public static Brush GetHighlightBrush(DependencyObject target)
    {
      return (Brush) target.GetValue(HighlightBrushProperty);
    }


    public static readonly DependencyProperty SourceTextProperty =
      DependencyProperty.RegisterAttached
      ("SourceText", TypeOf.String, typeof(TextSearchHighlighting),
       new PropertyMetadata(null, OnChange));

    public static void SetSourceText(DependencyObject target, string value)
    {
      target.SetValue(SourceTextProperty, value);
    }

    public static string GetSourceText(DependencyObject target)
    {
      return (string) target.GetValue(SourceTextProperty);
    }


    [CanBeNull]
    private static string GetTextBlockText(TextBlock textBlock)
    {
      // Text is read only from SourceText, never from the block's own content, because the inlines
      // get rewritten.
      return GetSourceText(textBlock);
    }


    /// <summary>
    /// Shared by all TextBlocks and true only while Inlines are being replaced, so any nested
    /// Rehighlight call during that time returns at once.
    /// </summary>
    private static bool ourInsideHighlight;

    private static void Rehighlight(TextBlock textBlock)
    {
      if (ourInsideHighlight)
      {
        return;
      }

      string searchText = GetSearchText(textBlock);
      string textBlockText = GetTextBlockText(textBlock);
      // With no source text, the block is emptied.
      if (string.IsNullOrEmpty(textBlockText))
      {
        ourInsideHighlight = true;
        textBlock.Inlines.Clear();
        ourInsideHighlight = false;
        return;
      }

      // A null search is treated as empty. IndexOf returns 0 for an empty search, which is why the
      // next check also tests for an empty string. For example, source "FooBar" with search "bar"
      // gives index 3.
      int index = textBlockText.IndexOf(searchText ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
      List<Run> runs = new List<Run>();

      if (index < 0 || string.IsNullOrEmpty(searchText))
      {
        runs.Add(new Run(textBlockText));
      }
      else
      {
        // Continuing the example: the text before is "Foo", the match is "Bar", and the text after
        // is empty, so it gets no Run.
        string textBefore = textBlockText.Substring(0, index);
        string textAfter = textBlockText.Substring(index + searchText.Length,
          textBlockText.Length - (index + searchText.Length));

        if (!StringUtil.IsEmpty(textBefore))
          runs.Add(new Run(textBefore));

        // The match text is cut from the source, so it keeps the source's casing rather than the
        // search's.
        Run highlihgtedRun = new Run(textBlockText.Substring(index, searchText.Length));
        highlihgtedRun.Background = GetHighlightBrush(textBlock);
        runs.Add(highlihgtedRun);

        if (!StringUtil.IsEmpty(textAfter))
          runs.Add(new Run(textAfter));
      }

      // The old inlines are replaced in one step while the guard flag is set.
      ourInsideHighlight = true;
      textBlock.Inlines.Clear();
      textBlock.Inlines.AddRange(runs);
      ourInsideHighlight = false;
    }

    private static void OnChange(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
      TextBlock textBlock = dependencyObject as TextBlock;
      // Targets that are not TextBlocks are ignored.
      if (textBlock == null)
        return;

      Rehighlight(textBlock);
    }
  }
}
