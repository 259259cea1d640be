/*
 * Tracks the mouse over the glyph margin to show hover tooltips and dispatch clicks for TGlyph
 * tags, leaving tooltip content and click handling to subclasses. Entering the margin starts a 150
 * ms dispatcher timer. Each tick reads the pointer position and, if the hovered line changed,
 * shows the first tooltip any tag starting on that line returns, in one shared Popup. Moving to
 * another line hides the popup, and leaving the margin stops the timer. A click is passed on only
 * when button down and button up land on the same text view line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal abstract class VsGlyphMouseProcessorBase<TGlyph> : MouseProcessorBase
    where TGlyph : IGlyphTag
  {
    private readonly IWpfTextViewHost myTextViewHost;
    private readonly IWpfTextViewMargin myMargin;
    private readonly ITagAggregator<TGlyph> myTagAggregator;
    /// <summary>
    /// Created on the first mouse enter; while it is null, mouse moves and hover checks do nothing.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer myHoverTimer;
    private readonly System.Windows.Controls.Primitives.Popup myTooltipPopup;
    /// <summary>
    /// Line whose tags were last checked; comparing against it stops each timer tick from
    /// rebuilding the same tooltip.
    /// </summary>
    private ITextViewLine myLastHoverLine;
    /// <summary>
    /// Text view coordinates of the last left button press, compared against the release point.
    /// </summary>
    private Point myClickLocation;

    protected abstract UIElement CreateTooltip(TGlyph tag);

    protected abstract bool HandleGlyphClick(ITextViewLine line);

    protected VsGlyphMouseProcessorBase(IWpfTextViewHost textViewHost, IWpfTextViewMargin margin,
      IViewTagAggregatorFactoryService tagAggregatorFactoryService)
    {
      myTextViewHost = textViewHost;
      myMargin = margin;
      myTagAggregator = tagAggregatorFactoryService.CreateTagAggregator<TGlyph>(textViewHost.TextView);
      myTooltipPopup = new System.Windows.Controls.Primitives.Popup();
    }

    protected IWpfTextViewHost TextViewHost
    {
      get
      {
        return myTextViewHost;
      }
    }

    protected IWpfTextViewMargin Margin
    {
      get
      {
        return myMargin;
      }
    }

    protected ITagAggregator<TGlyph> TagAggregator
    {
      get
      {
        return myTagAggregator;
      }
    }

    /// <summary>
    /// The event position is relative to the view's visual element; adding the viewport offsets
    /// gives the coordinates TextViewLines uses, e.g. y 20 with ViewportTop 300 gives 320.
    /// </summary>
    protected Point GetMouseLocationInTextView(System.Windows.Input.MouseEventArgs e)
    {
      IWpfTextView textView = myTextViewHost.TextView;
      Point position = e.GetPosition(textView.VisualElement);
      position.Y += textView.ViewportTop;
      position.X += textView.ViewportLeft;
      return position;
    }

    protected ITextViewLine GetTextViewLine(double y)
    {
      IWpfTextView textView = myTextViewHost.TextView;
      // When no formatted line contains y, it is clamped: to the first visible line if y is at or
      // above the first formatted line's top, otherwise to the last visible line.
      var textViewLine = textView.TextViewLines.GetTextViewLineContainingYCoordinate(y) ??
                         (y <= textView.TextViewLines[0].Top ? textView.TextViewLines.FirstVisibleLine : textView.TextViewLines.LastVisibleLine);
      return textViewLine;
    }

    protected int GetLineNumber(Point viewPoint)
    {
      ITextViewLine textViewLine = GetTextViewLine(viewPoint.Y);
      if (textViewLine == null)
        return -1;
      // Returns -1 when the line does not map into the data buffer; a view line spanning several
      // data lines reports the line of its first span's start.
      var spans = textViewLine.ExtentAsMappingSpan.GetSpans(myTextViewHost.TextView.TextViewModel.DataBuffer);
      if (spans.Count == 0)
        return -1;
      return spans[0].Start.GetContainingLine().LineNumber;
    }

    protected IEnumerable<TGlyph> GetGlyphTagsStartingOnLine(ITextViewLine textViewLine)
    {
      ITextBuffer visualBuffer = myTextViewHost.TextView.TextViewModel.VisualBuffer;
      ITextBuffer editBuffer = myTextViewHost.TextView.TextBuffer;

      // Keeps only tags whose start maps into both the visual and edit buffers and lies between
      // the line's Start and End inclusive. Tags that only overlap the line from an earlier start
      // are dropped, so each tag belongs to exactly one line.
      return (from bufferSpan in myTagAggregator.GetTags(textViewLine.ExtentAsMappingSpan)
              let spanStart = bufferSpan.Span.Start
              let pointInVisualBuffer = spanStart.GetPoint(visualBuffer, PositionAffinity.Predecessor)
              select new { bufferSpan, pointInVisualBuffer, pointInEditBuffer = spanStart.GetPoint(editBuffer, PositionAffinity.Predecessor) }
              into b where b.pointInVisualBuffer.HasValue && b.pointInEditBuffer.HasValue && (b.pointInEditBuffer.Value >= textViewLine.Start && b.pointInEditBuffer.Value <= textViewLine.End) select b.bufferSpan.Tag);
    }

    private void EnableToolTips()
    {
      // The timer runs on the margin's dispatcher, so its ticks execute on that element's UI
      // thread.
      if (myHoverTimer == null)
        myHoverTimer = new System.Windows.Threading.DispatcherTimer(new System.TimeSpan(0, 0, 0, 0, 150),
          System.Windows.Threading.DispatcherPriority.Normal, OnHoverTimer, myMargin.VisualElement.Dispatcher);
      myHoverTimer.Start();
    }

    private void DisableToolTips()
    {
      if (myHoverTimer != null)
        myHoverTimer.Stop();
      // Clearing the last hover line lets re-entering the same line show its tooltip again.
      HideTooltip();
      myLastHoverLine = null;
    }

    private void OnHoverTimer(object sender, System.EventArgs e)
    {
      // Ticks are ignored after the host closes or while the left button is held, so no tooltip
      // opens during a click or drag.
      if (myTextViewHost.IsClosed || System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        return;
      // Position is relative to the margin; HoverAtPoint adds ViewportTop itself.
      Point pt = System.Windows.Input.Mouse.GetPosition(myMargin.VisualElement);
      HoverAtPoint(pt);
    }

    private void HideTooltip()
    {
      myTooltipPopup.Child = null;
      myTooltipPopup.IsOpen = false;
      myTooltipPopup.Visibility = Visibility.Hidden;
    }

    internal bool HoverAtPoint(Point pt)
    {
      // Hovering only works between mouse enter and leave, while the timer runs, and only when the
      // margin is enabled.
      if (myHoverTimer == null || !myHoverTimer.IsEnabled || !myMargin.Enabled)
        return false;
      // Unlike GetTextViewLine this does not clamp, so a point past the formatted lines yields
      // null; null is then remembered like any line, and later ticks on it return early.
      ITextViewLine textViewLine = myTextViewHost.TextView.TextViewLines.GetTextViewLineContainingYCoordinate(pt.Y + myTextViewHost.TextView.ViewportTop);
      if (textViewLine == myLastHoverLine)
        return false;
      myLastHoverLine = textViewLine;
      if (textViewLine != null)
      {
        foreach (TGlyph tag in GetGlyphTagsStartingOnLine(textViewLine))
        {
          UIElement tooltip = CreateTooltip(tag);
          if (tooltip != null)
          {
            myTooltipPopup.Child = tooltip;
            myTooltipPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            myTooltipPopup.PlacementTarget = myMargin.VisualElement;
            myTooltipPopup.HorizontalOffset = 0;
            // The popup is placed relative to the margin; the line's bottom converted back to
            // margin coordinates puts it just below the hovered line, e.g. Bottom 340 with
            // ViewportTop 300 gives 40.
            myTooltipPopup.VerticalOffset = textViewLine.Bottom - myTextViewHost.TextView.ViewportTop;
            myTooltipPopup.IsOpen = true;
            myTooltipPopup.Visibility = Visibility.Visible;
            return true;
          }
        }
      }
      // If no tag yields a tooltip, the popup is only hidden; its child and IsOpen are left as
      // they were.
      myTooltipPopup.Visibility = Visibility.Hidden;
      return false;
    }

    public override void PreprocessMouseMove(System.Windows.Input.MouseEventArgs e)
    {
      Point point = GetMouseLocationInTextView(e);
      ITextViewLine textViewLine = GetTextViewLine(point.Y);
      // Moves before any mouse enter arrive with no timer and are ignored.
      if (myHoverTimer == null)
        return;
      // Moving onto another line hides the tooltip at once and clears the remembered line, so the
      // next tick evaluates the new line.
      if (textViewLine != myLastHoverLine)
      {
        myLastHoverLine = null;
        HideTooltip();
      }
      myHoverTimer.Start();
    }

    public override void PreprocessMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
      EnableToolTips();
      // Leaving Handled false lets other mouse processors see the event too.
      e.Handled = false;
    }

    public override void PreprocessMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
      DisableToolTips();
      e.Handled = false;
    }

    public override void PreprocessMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
      myClickLocation = GetMouseLocationInTextView(e);
      e.Handled = false;
    }

    public override void PreprocessMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
      Point point = GetMouseLocationInTextView(e);
      ITextViewLine textViewLine1 = GetTextViewLine(point.Y);
      ITextViewLine textViewLine2 = GetTextViewLine(myClickLocation.Y);
      // HandleGlyphClick runs only when press and release fall on the same line; otherwise Handled
      // stays false and the release passes on.
      e.Handled = textViewLine1 == textViewLine2 && HandleGlyphClick(textViewLine1);
    }
  }
}
