/*
 * Lays out children in a single left-to-right row whose height is that of the tallest child
 * without margins. When the children's combined width without margins exceeds the available width,
 * measurement shrinks every child by the same factor. Arrangement uses that factor to scale the
 * spacing that comes from negative margins. Tab visits the panel once, and arrow keys cycle within
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JetBrains.UI.Controls.Misc
{
  public class StackOrStretchPanel : Panel
  {
    static StackOrStretchPanel()
    {
      KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof (StackOrStretchPanel),
        new FrameworkPropertyMetadata(KeyboardNavigationMode.Once));

      KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(typeof (StackOrStretchPanel),
        new FrameworkPropertyMetadata(KeyboardNavigationMode.Cycle));
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      double totalWidth = 0;
      myRowHeight = 0;

      foreach (UIElement child in Children)
      {
        child.Measure(availableSize);
        Size childWithoutMarginSize = GetDesiredSizeLessMargin(child);
        myRowHeight = System.Math.Max(myRowHeight, childWithoutMarginSize.Height);
        totalWidth += childWithoutMarginSize.Width;
      }

      // if we need to scale, rescale each element
      if (totalWidth > availableSize.Width)
      {
        // For example, 100 available and children 80 and 70 wide without margins give a factor of
        // about 0.667, so they are measured again at about 53 and 47.
        myScaleFactor = availableSize.Width/totalWidth;

        totalWidth = 0;
        foreach (UIElement child in Children)
        {
          child.Measure(new Size(child.DesiredSize.Width*myScaleFactor, availableSize.Height));
          totalWidth += child.DesiredSize.Width;
        }
      }
      else
      {
        myScaleFactor = 1;
      }

      return new Size(totalWidth, myRowHeight);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
      var origin = new Point();

      foreach (UIElement child in Children)
      {
        Size desired = child.DesiredSize;
        Size desiredMargin = GetDesiredSizeLessMargin(child);
        var margin = (Thickness) child.GetValue(MarginProperty);

        double width;
        // The widths differ when the child has a horizontal margin; such a child may take the rest
        // of the row, still capped below by its width without margin.
        if (child.DesiredSize.Width != desiredMargin.Width)
        {
          width = arrangeSize.Width - origin.X;
        }
        else
        {
          width = desiredMargin.Width;
        }

        child.Arrange(new Rect(origin, new Size(System.Math.Min(width, desiredMargin.Width), myRowHeight)));

        // Only a negative horizontal margin adds spacing: left -4 and right 0 add 4 times the
        // scale factor.
        double marginSpacingWidth = System.Math.Max(0, -(margin.Left + margin.Right));
        origin.X += desired.Width + marginSpacingWidth * myScaleFactor;
      }

      return arrangeSize;
    }

    private Size GetDesiredSizeLessMargin(UIElement element)
    {
      var margin = (Thickness) element.GetValue(MarginProperty);
      return new Size
        {
          Height = System.Math.Max(0, element.DesiredSize.Height - (margin.Top + margin.Bottom)),
          Width = System.Math.Max(0, element.DesiredSize.Width - (margin.Left + margin.Right))
        };
    }

    private double myRowHeight;
    private double myScaleFactor;

  }
}
