/*
 * Draws an animated three-bladed spinning symbol as a windowless status bar indicator. A 100 ms
 * timer, started in the constructor, fires GottenDirty on every tick. Each paint derives the
 * rotation angle from the system tick count, so the spin speed does not depend on how often paints
 * happen. A click reverses the spin, a double-click swaps the two brushes and hovering recolors
 * the non-black brush. The context menu can also clone the indicator into the same status bar or
 * remove it. SetBounds stores the area to paint, and the desired size is a square matching the
 * offered height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Icons;
using static JetBrains.UI.Options.Helpers.Controls;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.RichText;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.Util.Special;
using Timer = JetBrains.UI.Options.Helpers.Controls.Timer;

namespace JetBrains.UI.StatusBar.Indicators
{
  public class TrefoilIndicator: JetStatusBarIndicator, IWindowlessControl, IConstrainableControl, ITooltipProvider
  {
    private readonly IStatusBar myStatusBar;
	
    /// <summary>
    /// Radii are fractions of half the smaller side of the bounds; for 32 px that half is 16,
    /// giving 3.2, 5.28 and 14.4 px.
    /// </summary>
    protected const float myInnerRadius = 0.2f;
    protected const float myMiddleRadius = 0.33f;
    protected const float myOuterRadius = 0.90f;

    /// <summary>
    /// Milliseconds per full turn at unit speed.
    /// </summary>
    protected const uint mySpinPeriod = 5*1000;

    /// <summary>
    /// The sign sets the direction; Reverse flips it while the magnitude stays 1.
    /// </summary>
    protected float myAngularSpeed = 1f;
    protected bool myAutoActivate = false;

    protected Rectangle myBounds;

    /// <summary>
    /// Starts black on yellow; Invert swaps the pair and OnHotChanged recolors whichever brush is
    /// not black.
    /// </summary>
    protected Brush myBrushBack = Brushes.Black;
    protected Brush myBrushFore = Brushes.Yellow;

    private readonly SimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");
    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

    /// <summary>
    /// Created without a lifetime and enabled in the constructor, so it keeps ticking for as long
    /// as the indicator exists.
    /// </summary>
    protected readonly Timer myTimer = new Timer(TimeSpan.FromSeconds(0.10));

    public TrefoilIndicator(IStatusBar statbar)
    {
      myStatusBar = statbar;

      myTimer.IsEnabled.Value = true;
      ISimpleSignal evtRepaint = GottenDirty;
      // Every tick marks the control dirty, which drives the animation.
      myTimer.Tick.FlowInto(evtRepaint);

      // The indicator is its own windowless control, so Paint, Bounds and sizing come from this
      // class.
      WindowlessControl.Value = this;
      TooltipProvider = this;
      Click.Advise(OnClick);
      DoubleClick.Advise(OnDoubleClick);
      ContextMenu.Advise(OnContextMenu);
      IsHot.Change.Advise(OnHotChanged);
      Cursor.Value = Cursors.SizeNESW;
    }

    /// <summary>
    /// Creates an indicator, adds it to the status bar and returns it; the Clone menu item uses
    /// this.
    /// </summary>
    public static TrefoilIndicator CreateIndicatorInStatusBar(IStatusBar statbar)
    {
      return new TrefoilIndicator(statbar).With(
        indicator => statbar.Indicators.Add(indicator));
    }


    public void Invert()
    {
      var t = myBrushBack;
      myBrushBack = myBrushFore;
      myBrushFore = t;
    }


    public void OnClick(MouseEventArgs args)
    {
      if (args.Button == MouseButtons.Left)
        Reverse();
    }


    public void OnContextMenu(ContextMenuEventArgs args)
    {
      args.ShowMenu(
        (lifetime, menu) =>
          menu.SetItems(
            new SimpleMenuItem("Reverse", () => Reverse()),
            new SimpleMenuItem("Invert", () => Invert()),
            SimpleMenuItem.CreateSeparator(),
            new SimpleMenuItem("Clone", () => CreateIndicatorInStatusBar(myStatusBar)),
            SimpleMenuItem.CreateSeparator(),
            new SimpleMenuItem("Close", () => myStatusBar.Indicators.Remove(this))));
    }


    public void OnDoubleClick(MouseEventArgs args)
    {
      if (args.Button == MouseButtons.Left)
        Invert();
    }


    public void Reverse()
    {
      myAngularSpeed *= -1f;
    }

    /// <summary>
    /// Fills one ring sector in radians. It clips to a triangle from the center through points at
    /// the start and end angles at twice the outer radius, which covers the arc for the 60-degree
    /// sweeps used here. It then excludes the inner disk and fills the outer disk. PushState
    /// restores the clip afterwards.
    /// </summary>
    protected static void DrawFoil(Graphics g, Brush brush, PointF ptCenter,
      float fStartAngle, float fSweepAngle,
      float fInnerRadius, float fThickness)
    {
      using (g.PushState())
      {
        var gp = new GraphicsPath();
        float r = (fInnerRadius + fThickness)*2;
        PointF p1 = ptCenter
                    + new SizeF((float) (r*Math.Cos(fStartAngle)), (float) (r*Math.Sin(fStartAngle)));
        PointF p2 = ptCenter
                    + new SizeF((float) (r*Math.Cos(fStartAngle + fSweepAngle)),
                      (float) (r*Math.Sin(fStartAngle + fSweepAngle)));
        gp.AddLine(ptCenter, p1);
        gp.AddLine(p1, p2);
        gp.AddLine(p2, ptCenter);
        g.SetClip(gp, CombineMode.Intersect);

        var sizeInner = new SizeF(fInnerRadius, fInnerRadius);
        var sizeOuter = new SizeF(fInnerRadius + fThickness, fInnerRadius + fThickness);
        gp = new GraphicsPath();
        gp.AddEllipse(new RectangleF(ptCenter - sizeInner, sizeInner + sizeInner));
        g.SetClip(gp, CombineMode.Exclude);

        g.FillEllipse(brush,
          new RectangleF(ptCenter - sizeOuter, sizeOuter + sizeOuter)
          );
      }
    }


    protected void PaintImpl(Graphics g)
    {
      // Clears the whole bounds first, since the round symbol leaves corners uncovered.
      g.FillRectangle(SystemBrushes.Control, Bounds);

      g.InterpolationMode = InterpolationMode.Bicubic;
      g.CompositingMode = CompositingMode.SourceOver;
      g.CompositingQuality = CompositingQuality.HighQuality;
      g.PixelOffsetMode = PixelOffsetMode.HighQuality;
      g.SmoothingMode = SmoothingMode.HighQuality;

      const double period = mySpinPeriod;
      // Example: a tick count of 12500 gives 12500 % 5000 = 2500, which is 0.5 of a turn, or π
      // radians, and becomes -π after Reverse.
      float spinAngle =
        (float) ((Kernel32Dll.GetTickCount()%period/period)*Math.PI*2)*myAngularSpeed;

      // The smaller side keeps every circle inside non-square bounds.
      float fullSize = Math.Min(Bounds.Width, Bounds.Height);

      float innerRadius = fullSize/2f*myInnerRadius;
      float middleRadius = fullSize/2f*myMiddleRadius;
      float outerRadius = fullSize/2f*myOuterRadius;

      var ptCenter = (PointF) Bounds.GetCenter();

      var innerSize = new SizeF(innerRadius, innerRadius);
      var fullSizeF = new SizeF(fullSize/2f, fullSize/2f);

      g.FillEllipse(myBrushBack, new RectangleF(ptCenter - fullSizeF, fullSizeF + fullSizeF));
      g.FillEllipse(myBrushFore, new RectangleF(ptCenter - innerSize, innerSize + innerSize));

      // Holds π/3 radians, used both as each blade's sweep and as the step between starts; blades
      // begin at 0, 2 and 4 steps, leaving equal gaps.
      const double degrees30 = Math.PI/3;

      // Thickness outer minus middle makes each blade span from middleRadius to outerRadius.
      DrawFoil(g, myBrushFore, ptCenter,
        (float) (spinAngle + 0*degrees30), (float) degrees30, middleRadius, outerRadius - middleRadius);
      DrawFoil(g, myBrushFore, ptCenter,
        (float) (spinAngle + 2*degrees30), (float) degrees30, middleRadius, outerRadius - middleRadius);
      DrawFoil(g, myBrushFore, ptCenter,
        (float) (spinAngle + 4*degrees30), (float) degrees30, middleRadius, outerRadius - middleRadius);
    }


    private void OnHotChanged(PropertyChangedEventArgs<bool> args)
    {
      // Lime while hot, yellow otherwise.
      Brush color = args.HasNew && args.New
        ? Brushes.Lime
        : Brushes.Yellow;

      // A black brush is kept, so after Invert the hover color still lands on the non-black part
      // of the symbol.
      if (myBrushBack != Brushes.Black)
        myBrushBack = color;
      if (myBrushFore != Brushes.Black)
        myBrushFore = color;
    }

    #region Implementation of ITooltipProvider

    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      if (!Bounds.Contains(point))
        return null;
      return new TooltipInfo(new RichText.RichText("Atomic Rename"), Bounds);
    }

    #endregion

    #region Implementation of IWindowlessControl

    public bool AutoActivate
    {
      get { return myAutoActivate; }
      set { myAutoActivate = value; }
    }

    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    public ISimpleSignal GottenDirty
    {
      get { return myGottenDirty; }
    }

    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }
    #endregion

    #region Implementation of IConstrainableControl

    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      // Returns a square of the offered height, constrained to the limit, unless the limit is
      // collapsed or its height is near Int32.MaxValue, in which case it returns 32x32; for a
      // 200x22 limit the result is 22x22.
      if (!limit.IsCollapsed() && limit.Height < Int32.MaxValue - 16)
        return new Size(limit.Height, limit.Height).Constrain(limit);
      return new Size(32, 32);
    }

    public void Paint(Graphics g)
    {
      PaintImpl(g);
    }

    /// <summary>
    /// Only stores the rectangle; PaintImpl and the tooltip read it.
    /// </summary>
    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      myBounds = bounds;
    }

    public void SetLayout(LayoutResult layout)
    {
    }

    #endregion
  }
}
