using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JetBrains.IDE.TreeBrowser.WPF
{
  /// <summary>
  /// An element whose only visual child is a panel of the given kind; derived elements fill
  /// <see cref="Panel"/> with the visuals they show. The panel is measured and arranged to the
  /// element's size.
  /// </summary>
  public abstract class CustomVisualsControl<TPanel> : FrameworkElement where TPanel : Panel, new()
  {
    private readonly TPanel myPanel = new TPanel();

    protected CustomVisualsControl()
    {
      AddVisualChild(myPanel);
      AddLogicalChild(myPanel);
    }

    protected TPanel Panel
    {
      get { return myPanel; }
    }

    protected override int VisualChildrenCount
    {
      get { return 1; }
    }

    protected override Visual GetVisualChild(int index)
    {
      return myPanel;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
      myPanel.Measure(availableSize);
      return myPanel.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      myPanel.Arrange(new Rect(finalSize));
      return finalSize;
    }
  }
}
