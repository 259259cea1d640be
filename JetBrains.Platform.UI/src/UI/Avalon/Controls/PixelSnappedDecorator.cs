/*
 * Shifts its single child by fractions of a unit so that the child's origin falls on whole
 * coordinates of the root visual. On each arrange pass it measures the child's leftover fraction
 * and adds it to the stored offsets. It then arranges the child at those offsets with the full
 * arrange size. A zero reading schedules one extra arrange after the next layout update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.Controls
{
  public class PixelSnappedDecorator : Decorator
  {
    public PixelSnappedDecorator()
    {
    }

    public PixelSnappedDecorator([CanBeNull] UIElement child)
      : this()
    {
      Child = child;
    }

    private void OnLayoutUpdated(object sender, EventArgs e)
    {
      LayoutUpdated -= OnLayoutUpdated;
      InvalidateArrange();
    }

    private bool UpdateSnappedOffsets()
    {
      UIElement child = Child;
      if (child == null)
        return false;

      PresentationSource source = PresentationSource.FromVisual(this);
      if (source == null)
        return false;

      Point p = source.RootVisual.TransformToVisual(child).Transform(new Point());
      // An offset of exactly zero usually means layout has not yet run, so snapping is tried once
      // more after the next layout pass.
      bool atOrigin = p == new Point(0, 0);
      if (atOrigin && !myZeroOffsetRetried)
        LayoutUpdated += OnLayoutUpdated;
      // The flag stays set while readings remain at the origin, so a second zero reading schedules
      // no further pass.
      myZeroOffsetRetried = atOrigin;

      // Fraction left after rounding: a child at 5.7 in the root gives p.X of -5.7, which rounds
      // to -6, so dx is 0.3 and the child moves right to 6.0.
      double dx = p.X - Math.Round(p.X);
      double dy = p.Y - Math.Round(p.Y);
      if (Math.Abs(dx) < 0.005 && Math.Abs(dy) < 0.005)
        return false;

      myOffsetX += dx;
      myOffsetY += dy;
      return true;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
      UIElement child = Child;
      if (child != null)
        child.Arrange(ComputeSnappedArrangedSize(arrangeSize));

      return arrangeSize;
    }

    private Rect ComputeSnappedArrangedSize(Size size)
    {
      UpdateSnappedOffsets();
      return new Rect(myOffsetX, myOffsetY, size.Width, size.Height);
    }

    private double myOffsetX;
    private double myOffsetY;
    private bool myZeroOffsetRetried;
  }
}
