/*
 * Holds two WPF views for icon-theme settings. The first lays out an option's label text beside a
 * view of its icon sample. The second draws the sample icons at their own size in a wrapping row,
 * or shows a placeholder line when there are none.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.Special;

using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;

namespace JetBrains.UI.Icons.Settings
{
  public static class GeneralThemeSelectionControlView
  {
    [View(ViewKind.Wpf)]
    public class IconThemeRadioLabelView : ViewControl<GeneralThemeSelectionControlAutomation.IconThemeRadioLabelAutomation>
    {
      protected override UIElement OnRenderView(DataFlow.Lifetime lifetime, GeneralThemeSelectionControlAutomation.IconThemeRadioLabelAutomation automation)
      {
        var container = new Grid();
        // Column 0 holds the labels, column 1 is a fixed 5-pixel gap and column 2 holds the
        // sample; InGrid takes column first, then row.
        container.Cols("Auto", "5px", "*");
        container.Rows("Auto");

        // Every label goes hidden into the same cell. Hidden elements still take layout space, so
        // the Auto column is as wide as the widest of AllLabels, not just this option's text. The
        // visible text added next is drawn over them.
        automation.AllLabels.Select(txt => new RichTextPresenter(txt) {IsKeyAccessed = true, Visibility = Visibility.Hidden})
          .ForEach(txt => container.AddChild(txt.InGrid(0, 0)));
        container.AddChild(new RichTextPresenter(automation.Text) {IsKeyAccessed = true, VerticalAlignment = VerticalAlignment.Center}.InGrid(0, 0));
        container.AddChild(automation.IconsSample.CreateView().With((ContentControl v) => { v.VerticalAlignment = VerticalAlignment.Center; }).InGrid(2, 0));
        return container;
      }
    }

    [View(ViewKind.Wpf)]
    public class IconThemeSampleView : ViewControl<GeneralThemeSelectionControlAutomation.IconThemeSampleAutomation>
    {
      protected override UIElement OnRenderView(DataFlow.Lifetime lifetime, GeneralThemeSelectionControlAutomation.IconThemeSampleAutomation automation)
      {
        var panel = new WrapPanel();
        // The loop below adds nothing for an empty collection, so in that case the placeholder is
        // the only child.
        if (automation.SampleIconImages.IsEmpty())
        {
          panel.AddChild(new TextBlock().Append("<no sample icons registered>", FontStyles.Italic));
        }
        foreach (var icon in automation.SampleIconImages)
        {
          // Stretch None keeps each image at its native size, and device-pixel snapping keeps
          // small icons sharp.
          panel.AddChild(new PixelSnappedDecorator
                         {
                           Child = new Image
                            {
                              Source = icon,
                              Stretch = System.Windows.Media.Stretch.None,
                              SnapsToDevicePixels = true,
                              Margin = new Thickness(3.0)
                            }
                         });
        }
        return panel;
      }
    }
  }
}
