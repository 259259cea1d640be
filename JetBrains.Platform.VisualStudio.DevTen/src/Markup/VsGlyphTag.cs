/*
 * Adapts a gutter mark and its highlighter into an editor glyph tag that can draw itself, supply a
 * tooltip and respond to clicks. The tooltip comes from the supplied delegate at hover time, so it
 * reflects the highlighter's current state. Clicks run the gutter mark's handler under a read lock
 * and skip it once the highlighter is no longer valid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Application;
using JetBrains.TextControl.Data;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Avalon;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsGlyphTag : IGlyphTag, ITag, ITagTooltipOwner, ITagClickHandler
  {
    private readonly IGutterMark myGutterMark;
    private readonly IHighlighter myHighlighter;
    private readonly Func<RichTextBlock> myTooltip;

    public VsGlyphTag(Func<RichTextBlock> tooltip, IGutterMark gutterMark, IHighlighter highlighter)
    {
      myGutterMark = gutterMark;
      myHighlighter = highlighter;
      myTooltip = tooltip;
    }

    public RichTextBlock GetTooltip()
    {
      return myTooltip();
    }

    public UIElement GetUIElement()
    {
      var view = myGutterMark.CreateView();
      view.HorizontalAlignment = HorizontalAlignment.Center;
      view.VerticalAlignment = VerticalAlignment.Center;
      // 16 px for the mark plus 1 px for the left padding set below.
      const int width = 16 + 1;
      var border = new Border
      {
        Width = width,
        Padding = new Thickness(1, 0, 0, 0),
        Child = view,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
      };
      return border;
    }

    public bool Click()
    {
      if (!myGutterMark.IsClickable)
        return false;

      // Returns true once the mark is clickable, whether the read-lock action runs now or is
      // queued to run later.
      Logger.Catch(() =>
        PlatformObsoleteStatics.Instance.GetComponent<IShellLocks>()
          .ExecuteOrQueueReadLock("GlyphTagClick", () =>
          {
            // Validity is checked inside the action because a queued action may run after the
            // highlighter's range is gone.
            if (myHighlighter.IsValid)
              myGutterMark.OnClick(myHighlighter);
          }));

      return true;
    }
  }
}
