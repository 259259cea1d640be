/*
 * A tooltip description that pairs a painter with the tool area it belongs to. The text and
 * rectangle overloads all reduce to one constructor: text is wrapped with
 * WindowlessControl.Create, and WinForms rectangles are converted with ToAvalonRect96. The Control
 * overloads use the control's client rectangle. Layouter and PopupWindowContext stay null until a
 * caller assigns them.
 */
namespace JetBrains.UI.Tooltips
{
  using System;
  using System.Windows;
  using System.Windows.Forms;
  using CommonControls;
  using CrossFramework;
  using JetBrains.CommonControls;
  using JetBrains.UI.PopupLayout;
  using JetBrains.UI.PopupWindowManager;
  using Rect = System.Drawing.Rectangle;
  using JetBrains.UI.RichText;

  public class TooltipInfo : ITooltipInfo
  {
    /// <summary>
    /// Every other constructor ends here, so a null painter is always rejected. The tool area
    /// itself is stored unchecked.
    /// </summary>
    public TooltipInfo(IWindowlessControl painter, System.Windows.Rect toolarea)
    {
      if (painter == null)
        throw new ArgumentNullException("painter");
      myTipPainter = painter;
      myToolArea = toolarea;
    }

    /// <summary>
    /// The WinForms rectangle is converted to a WPF Rect through ToAvalonRect96 before it is
    /// stored.
    /// </summary>
    public TooltipInfo(IWindowlessControl painter, Rect toolarea)
      : this(painter, toolarea.ToAvalonRect96())
    {
    }

    public TooltipInfo(RichText text, System.Windows.Rect toolarea)
      : this(WindowlessControl.Create(text), toolarea)
    {
    }

    public TooltipInfo(RichText text, Rect toolarea)
      : this(WindowlessControl.Create(text), toolarea.ToAvalonRect96())
    {
    }

    /// <summary>
    /// The client rectangle is in the control's own coordinates and starts at 0,0.
    /// </summary>
    public TooltipInfo(RichText text, Control tool)
      : this(text, tool.ClientRectangle)
    {
    }

    public TooltipInfo(RichTextBlock text, Control tool)
      : this(text, tool.ClientRectangle)
    {
    }

    public TooltipInfo(RichTextBlock text, System.Windows.Rect toolarea)
      : this(WindowlessControl.Create(text), toolarea)
    {
    }

    public TooltipInfo(RichTextBlock text, Rect toolarea)
      : this(WindowlessControl.Create(text), toolarea.ToAvalonRect96())
    {
    }

    #region ITooltipInfo Members

    public System.Windows.Rect ToolArea
    {
      get { return myToolArea; }
      set { myToolArea = value; }
    }

    /// <summary>
    /// A default or empty area counts as a hit for every point. For example, with the zero
    /// rectangle any point returns true; otherwise the point must lie inside ToolArea.
    /// </summary>
    public bool HitTestToolArea(System.Windows.Point pt)
    {
      return ToolArea == default(System.Windows.Rect) || ToolArea.IsEmpty || ToolArea.Contains(pt);
    }

    public IPopupLayouter Layouter
    {
      get { return myLayouter; }
      set { myLayouter = value; }
    }

    public IWindowlessControl Painter
    {
      get { return myTipPainter; }
    }

    public IPopupWindowContext PopupWindowContext
    {
      get { return myPopupWindowContext; }
      set { myPopupWindowContext = value; }
    }

    #endregion

    protected IPopupLayouter myLayouter;
    protected IPopupWindowContext myPopupWindowContext;
    protected readonly IWindowlessControl myTipPainter;

    protected System.Windows.Rect myToolArea;
  }
}
