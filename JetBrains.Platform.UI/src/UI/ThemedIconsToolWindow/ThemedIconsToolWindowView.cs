/*
 * Builds the WPF views for a tool window that browses the icons registered with a themed icon
 * manager. The main view stacks a header row with the total icon count and a toolbar row. Below
 * them, a main area holds a filterable tree or a tile list on the left, a splitter, and a details
 * pane on the right. The tree and the tile list share one cell, and automation flags switch which
 * of them is visible. Each list writes its selection into the shared automation.SelectedIcon, and
 * the details pane shows whatever automation.CurrentDetails currently holds. The nested view
 * classes render the row, cell, tile, tooltip, group and details automation objects as WPF
 * elements.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Avalon.Interop;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Extensions;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.RichText;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.ThemedIconsToolWindow
{
  /// <summary>
  /// Top-level view of the tool window; it only lays out controls and binds them to the automation,
  /// and all lists, flags and commands come from ThemedIconsToolWindowAutomation.
  /// </summary>
  [View(ViewKind.Wpf)]
  public class ThemedIconsToolWindowView : ViewControl<ThemedIconsToolWindowAutomation>
  {
    /// <summary>
    /// Builds the root grid row by row, so the order of AddRowChild calls is the top-to-bottom
    /// order on screen; every binding is tied to the lifetime and is released when the view goes
    /// away.
    /// </summary>
    protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation automation)
    {
      // The root of the view
      Grid root = new Grid();

      // Report number of icons
      root.AddRowChild(null,
        new TextBlock().
          Append("ThemedIconManager has ").
          Append(new RunBindable().SetEditorFontC().BindFrom(automation.TotalIconsCount, lifetime, n => n.ToString("N0"))).
          Append(" icons registered.")
      );

      // Top Panel
      var topPanel = new WrapPanel();
      // The toolbar takes an auto-sized row between the count text and the main area, and its
      // WrapPanel lets the buttons move to a second line in a narrow window.
      root.AddRowChild(null, topPanel);
      // The view-mode radio is rendered from its own automation; switching it is what drives
      // IsTreeVisible and IsTilesListVisible, which are used further down.
      topPanel.AddChild(automation.ViewModeRadio.CreateView());
      // Export goes straight to automation.ExportAll, with no selection passed, so it does not
      // depend on what is chosen in the tree or the tiles.
      topPanel.AddChild(new Button
      {
        Content = "Export…",
        Command = new DelegateCommand(() => automation.ExportAll())
      });

      // Main area
      var mainArea = new Grid();
      // The main area gets the "*" row, so it takes all height left after the two auto-sized rows
      // above it.
      root.AddRowChild("*", mainArea);
      
      // Left part (grid) and right part (details) of main area
      var mainListgrid = new Grid();
      // The columns are 3*, 3px and *. For an 803px-wide area, the splitter takes 3px and the
      // remaining 800px split 600 for the list and 200 for the details.
      mainArea.AddColumnChild("3*", mainListgrid);
      var leftDockPanel = new DockPanel();
      // The dock panel, holding the filter box and the tree, and the tile list are both added to
      // mainListgrid with no row or column, so they overlap in one cell and only their visibility
      // bindings decide what shows.
      mainListgrid.AddChild(leftDockPanel);
      //Left dock panel filter SearchBox
      var filterBoxSearch = new SearchTextBox()
      {
        SearchBehavior = automation.FilterEditBoxbehavior
      };
      // The search box is docked to the top and the tree is the last child, so the tree fills the
      // rest of the dock panel.
      leftDockPanel.AddChild(filterBoxSearch.Dock(Dock.Top));

      // Tree
      var tree = CreateTreeContent(lifetime, automation);
      // The filter descriptor is pushed into the tree control's own property, so the tree filters
      // itself; the tile list gets no filter binding here.
      automation.IconsListFilterDescriptor.FlowInto(lifetime, tree, TreeListView.FilterDescriptorProperty);
      leftDockPanel.AddChild(tree);
      // The tree collapses or shows with IsTreeVisible, while its columns and selection stay alive
      // in the hidden state.
      automation.IsTreeVisible.FlowIntoVisibility(lifetime, tree);
      // Column autosizing is rerun when IsTreeVisible changes, because widths measured while the
      // tree was hidden or filled differently would not fit the shown content.
      automation.IsTreeVisible.Change.Advise_RaisingFront(lifetime, tree.AsyncAutosizeColumns);

      // Tiles
      var tiles = CreateTilesContent(automation);
      // Added after the dock panel, so the tile list sits above it in z-order inside the shared
      // cell.
      mainListgrid.AddChild(tiles);
      automation.IsTilesListVisible.FlowIntoVisibility(lifetime, tiles);
      
      // Splitter
      mainArea.AddColumnChild("3px", new GridSplitter
      {
        VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch
      });
      
      // Details part of the main area
      var details = new ContentControl();
      mainArea.AddColumnChild("*", details);
      // The details pane has no layout of its own; it shows whatever object CurrentDetails holds
      // and changes with it.
      automation.CurrentDetails.FlowInto(lifetime, details, ContentControl.ContentProperty);

      return root;
    }

    /// <summary>
    /// Builds the tile list; it takes no lifetime because its only subscription is a plain event on
    /// a list that lives as long as the view.
    /// </summary>
    private static ListBox CreateTilesContent(ThemedIconsToolWindowAutomation automation)
    {
      // The list of icon tiles
      var tiles = new ListBox();
      ScrollViewer.SetHorizontalScrollBarVisibility(tiles, ScrollBarVisibility.Disabled); // the more Tiles we have, the wider we need the pane width. So don't use scrolling here. Just let the pixel grow indefinetely.
      tiles.ItemsSource = automation.ItemsForTiles;
      // A WrapPanel items panel lays tiles out left to right and wraps at the pane edge, which
      // only works because horizontal scrolling is turned off above.
      tiles.ItemsPanel = new ItemsPanelTemplate().SetTemplateManually(factory => factory.Type = typeof (WrapPanel));
      SelectionChangedEventHandler updateSelectedIcon = (sender, args) =>
      {
        // SelectedIcon is set only when exactly one tile is selected; with no selection or a
        // multi-selection it becomes null, so the rest of the window never sees a partial choice.
        automation.SelectedIcon.Value = tiles.SelectedItems.OfType<ThemedIconsToolWindowAutomation.ThemedIconTileAutomation>().IsSingle() ? tiles.SelectedItems.OfType<ThemedIconsToolWindowAutomation.ThemedIconTileAutomation>().Single().Icon : null;
      };
      tiles.SelectionChanged += updateSelectedIcon;
      // Called once with null sender and args, which the handler ignores, so SelectedIcon matches
      // the list's starting selection before any event fires.
      updateSelectedIcon(null, null);
      return tiles;
    }

    /// <summary>
    /// Builds the tree list; theme columns are added and removed for as long as the lifetime lasts,
    /// following automation.AvailableThemes.
    /// </summary>
    private static TreeListView CreateTreeContent(Lifetime lifetime, ThemedIconsToolWindowAutomation automation)
    {
      var list = new TreeListView();
      list.ItemsSource = automation.ItemsForTree;

      // Only owner groups have children, their IconsInGroup; every other item returns null and is
      // shown as a leaf.
      list.ChildrenBinding = new Binding().Converter((object o) => o is ThemedIconsToolWindowAutomation.ThemedIconGroupedByOwnerAutomation ? ((ThemedIconsToolWindowAutomation.ThemedIconGroupedByOwnerAutomation) o).IconsInGroup : null);
      list.Columns.Add(new TreeListViewColumn { Width = double.NaN }); // fake column => expand column automatically to the right
      // Icon Size
      list.Columns.Add(new TreeListViewColumn()
        {
          Header = "Size",
          DisplayMemberBinding = new Binding().Converter((object o) => o is ThemedIconsToolWindowAutomation.ThemedIconRowAutomation ? ((ThemedIconsToolWindowAutomation.ThemedIconRowAutomation) o).Size : null)
        });
      // Themed icon images
      int nColumnsBeforeThemeColumns = list.Columns.Count;
      // nColumnsBeforeThemeColumns is 2 here, the fake column plus Size, so a theme added at index
      // 0 of AvailableThemes becomes column 2 and one at index 1 becomes column 3. Each column's
      // converter captures its own theme name.
      automation.AvailableThemes.AddRemove.Advise_Add(lifetime, args =>
      {
        var theme = args.Value;
        list.Columns.Insert(args.Index + nColumnsBeforeThemeColumns,
                                      new TreeListViewColumn
                                        {
                                          Header = theme,
                                          DisplayMemberBinding = new Binding().Converter((object o) => o is ThemedIconsToolWindowAutomation.ThemedIconRowAutomation ? ((ThemedIconsToolWindowAutomation.ThemedIconRowAutomation) o).TryGetTheme(theme) : null)
                                        });
      });
      // Removal uses the same offset as insertion, which keeps column order in step with
      // AvailableThemes; any fixed column added before the themes must be counted before this
      // point.
      automation.AvailableThemes.AddRemove.Advise_Remove(lifetime, args => list.Columns.RemoveAt(args.Index + nColumnsBeforeThemeColumns));

      RoutedEventHandler updateSelectedIcon = (sender, args) =>
      {
        // Same single-selection rule as the tiles, but here the value comes from the row's IconId
        // rather than a tile's Icon; group header rows are skipped by OfType.
        automation.SelectedIcon.Value = list.SelectedItems.OfType<ThemedIconsToolWindowAutomation.ThemedIconRowAutomation>().IsSingle() ? list.SelectedItems.OfType<ThemedIconsToolWindowAutomation.ThemedIconRowAutomation>().Single().IconId : null;
      };
      list.SelectionChanged += updateSelectedIcon;
      // Called once with null arguments to set SelectedIcon from the initial selection.
      updateSelectedIcon(null, null);
      return list;
    }

    /// <summary>
    /// Renders one icon row as its current image, a 3px gap and the icon id as text, with the row's
    /// tooltip on the whole panel.
    /// </summary>
    [View(ViewKind.Wpf)]
    public class ThemedIconView : ViewControl<ThemedIconsToolWindowAutomation.ThemedIconRowAutomation>
    {
      protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.ThemedIconRowAutomation automation)
      {
        var grid = new StackPanel
        {
          Orientation = Orientation.Horizontal,
          ToolTip = automation.Tooltip
        };

        var image = new Image { VerticalAlignment = VerticalAlignment.Center }.SetSource(lifetime, automation.CurrentImage);
        // Besides SetSource, the Image.Source property is bound to CurrentImage for the lifetime,
        // so the picture follows the image the automation currently exposes.
        automation.CurrentImage.FlowInto(lifetime, image, Image.SourceProperty);
        grid.AddChild(image);
        grid.AddChild(new FrameworkElement { Width = 3 });
        grid.AddChild(new TextBlock { VerticalAlignment = VerticalAlignment.Center }.Append(automation.IconId.ToString()));

        return grid;
      }

      /// <summary>
      /// Renders the Size cell as rich text from CommonSizeText, with a fixed tooltip describing
      /// what that size means.
      /// </summary>
      [View(ViewKind.Wpf)]
      public class SizeView : ViewControl<ThemedIconsToolWindowAutomation.ThemedIconRowAutomation.SizeCellAutomation>
      {
        protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.ThemedIconRowAutomation.SizeCellAutomation automation)
        {
          var output = new RichTextPresenter(automation.CommonSizeText)
            {
              ToolTip = new JetBrains.UI.RichText.RichText("Common size of all icon images in all themes ").Append("(unless varies with theme)", new TextStyle(System.Drawing.FontStyle.Italic))
            };
          return output;
        }
      }

      /// <summary>
      /// Renders one theme's image for an icon in its own column at natural pixel size
      /// (Stretch.None), never scaled to the cell.
      /// </summary>
      [View(ViewKind.Wpf)]
      public class IconInThemeCellView : ViewControl<ThemedIconsToolWindowAutomation.ThemedIconRowAutomation.IconInThemeCellAutomation>
      {
        protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.ThemedIconRowAutomation.IconInThemeCellAutomation automation)
        {
          // The tooltip reads theme name, then the icon id, then the image size; only the middle
          // fragment is given the default text style.
          var tooltip = new RichTextPresenter(new JetBrains.UI.RichText.RichText()
                                              .Append(automation.ThemeName)
                                              .Append(" theme of icon ", TextStyle.Default)
                                              .Append(automation.IconId)
                                              .Append(", size ")
                                              .Append(automation.ImageSourceSize));
          var image = new Image
            {
              Source = automation.ImageSource,
              Stretch = Stretch.None,
              HorizontalAlignment = HorizontalAlignment.Left,
              VerticalAlignment = VerticalAlignment.Top,
              ToolTip = tooltip
            };
          // The decorator is what gets centered in the cell, while the image stays left/top
          // aligned inside it.
          var decorator = new PixelSnappedDecorator(image)
            {
              HorizontalAlignment = HorizontalAlignment.Center,
              VerticalAlignment = VerticalAlignment.Center
            };
          return decorator;
        }
      }
    }

    /// <summary>
    /// Tooltip for an icon: bold id, owner, current image and its size and source type, one grid
    /// row each with a 5px spacer after the title.
    /// </summary>
    [View(ViewKind.Wpf)]
    public class ThemedIconTooltipView : ViewControl<ThemedIconsToolWindowAutomation.ThemedIconTooltipAutomation>
    {
      protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.ThemedIconTooltipAutomation automation)
      {
        var overallGrid = new Grid {
          Margin = new Thickness(5)
        };

        overallGrid.AddRowChild(null, new TextBlock().Append("Themed Icon ").Append(new Run(automation.IconId) { FontWeight = FontWeights.Bold }.SetEditorFontC()));

        overallGrid.AddRowChild(null, new FrameworkElement { Height = 5 });
        overallGrid.AddRowChild(null, new TextBlock().Append("Owner: ").Append(new Run(automation.OwnerNameIfAvail).SetEditorFontC()));

        var panel = new WrapPanel { Orientation = Orientation.Horizontal};
        panel.Children.Add(new TextBlock().Append("Current image", FontWeights.Bold).Append(":"));
        panel.Children.Add(new FrameworkElement {Width = 5});
        panel.Children.Add(new Image().SetSource(lifetime, automation.CurrentImageSource));
        overallGrid.AddRowChild(null, panel);
        
        // Size and source type use bindable runs tied to the lifetime, so these lines update when
        // the current image changes while the tooltip is open.
        overallGrid.AddRowChild(null, new TextBlock().Append("Image size: ").Append(new RunBindable().BindFrom(automation.CurrentImageSourceSize, lifetime, size => size.ToString())));
        overallGrid.AddRowChild(null, new TextBlock().Append("Image source type: ").Append(new RunBindable().BindFrom(automation.CurrentImageSourceType, lifetime, type => type.ToString())));

        return overallGrid;
      }
    }

    /// <summary>
    /// Header row for an owner group in the tree: the group name above a 2px bottom rule.
    /// </summary>
    [View(ViewKind.Wpf)]
    public class ThemedIconGroupedByOwnerView : ViewControl<ThemedIconsToolWindowAutomation.ThemedIconGroupedByOwnerAutomation>
    {
      protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.ThemedIconGroupedByOwnerAutomation automation)
      {
        // fading gradien brush (otherwise, there is a too strong delimiter between icons in different owners at neighbouring rows
        var gradientBrush = new LinearGradientBrush() {EndPoint = new Point(1, 0)};
        // EndPoint (1,0) makes the gradient horizontal, from the dark control color on the left to
        // the window color on the right. The colors are dynamic resources, so they follow system
        // color changes.
        gradientBrush.GradientStops.Add(new GradientStop() {Offset = 0}.SetDynamicResourceValue(GradientStop.ColorProperty, SystemColors.ControlDarkColorKey));
        gradientBrush.GradientStops.Add(new GradientStop() {Offset = 1}.SetDynamicResourceValue(GradientStop.ColorProperty, SystemColors.WindowColorKey));

        var border = new Border
        {
          Margin = new Thickness(0, 10, 0, 3), BorderThickness = new Thickness(0, 0, 0, 2),
          Padding = new Thickness(0, 0, 0, 3), BorderBrush = gradientBrush,
          Child = new RichTextPresenter(automation.GroupNameInUi)
        };
        return border;
      }
    }

    /// <summary>
    /// Renders one tile: the icon inside a fixed 34x34 box (32 plus 2), with corner marks that
    /// appear only when the image had to be shrunk.
    /// </summary>
    [View(ViewKind.Wpf)]
    public class ThemedIconTileView : ViewControl<ThemedIconsToolWindowAutomation.ThemedIconTileAutomation>
    {
      protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.ThemedIconTileAutomation automation)
      {
        // maxsize is the tile's image limit, borderThinck is the corner line width and
        // cornerlength is the side of each corner mark; changing maxsize also resizes the
        // container.
        int maxsize = 32;
        int borderThinck = 2;
        int cornerlength = 8;

        var image = new Image
        {
          Margin = new Thickness(3), ToolTip = automation.Tooltip, 
          MaxWidth = maxsize, MaxHeight = maxsize, // If Width>MaxWidth then image size will be cut
          VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
        }.SetSource(lifetime, automation.CurrentImage);

        // container for the image and its 4x2 corner lines
        var gridLike = new Grid()
          {
            Height = maxsize + borderThinck, Width = maxsize + borderThinck,
            Margin = new Thickness(1)
          };

        // Detect if the image does not fit the container
        var isImageNonFit = automation.CurrentImage.Select(lifetime, "IsNonFit", source => Math.Max(source.Width, source.Height) > maxsize);
        // If it does not fit, then display it shrinked
        isImageNonFit.FlowInto(lifetime, image, Image.StretchProperty, b => b ? Stretch.Uniform : Stretch.None);

        // 4 corner lines if the image does not fit
        Border[] borders = new[] {
          new Border() { BorderThickness = new Thickness(borderThinck, borderThinck,0,0), HorizontalAlignment=HorizontalAlignment.Left, VerticalAlignment=VerticalAlignment.Top}, // lt
          new Border() { BorderThickness = new Thickness(0,borderThinck,borderThinck,0), HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Top}, // rt
          new Border() { BorderThickness = new Thickness(0,0,borderThinck,borderThinck), HorizontalAlignment=HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Bottom}, // rb
          new Border() { BorderThickness = new Thickness(borderThinck,0,0,borderThinck), HorizontalAlignment=HorizontalAlignment.Left, VerticalAlignment=VerticalAlignment.Bottom} // lb
        };
        // Each corner is an 8x8 border drawing only two of its sides, so the four together mark
        // the box corners, and each one's visibility follows the same non-fit flag.
        borders.ForEach(border => {
          border.Width = border.Height = cornerlength;
          border.SetDynamicResourceValue(Border.BorderBrushProperty, SystemColors.ControlDarkBrushKey);
          isImageNonFit.FlowIntoVisibility(lifetime, border);
          gridLike.AddChild(border);
        });

        // The image is added last, so it is drawn above the corner marks.
        gridLike.AddChild(image);
        return gridLike;
      }
    }

    /// <summary>
    /// Details pane for the selected icon: id, owner, theme list, a section per theme, then large
    /// previews, all in a vertically scrolling column.
    /// </summary>
    [View(ViewKind.Wpf)]
    public class DetailsView : ViewControl<ThemedIconsToolWindowAutomation.DetailsAutomation>
    {
      protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.DetailsAutomation automation)
      {
        var overallGrid = new Grid
        {
          Margin = new Thickness(5)
        };

        overallGrid.AddRowChild(null, new TextBlock { TextWrapping = TextWrapping.Wrap}.Append("Themed Icon ", FontWeights.Bold).Append(new Run(automation.IconId) { FontWeight = FontWeights.Bold }.SetEditorFontC()));

        overallGrid.AddRowChild(null, new FrameworkElement { Height = 5 });
        var ownerText = new TextBlock { TextWrapping = TextWrapping.Wrap }.Append("Owner: ");
        // An empty owner name is shown as an italic placeholder rather than an empty line.
        if (automation.OwnerNameIfAvail.IsEmpty())
          ownerText.Append("(owner name not available for this icon)", FontStyles.Italic);
        else
          ownerText.Append(automation.OwnerNameIfAvail.ToSpan(false).SetEditorFontC());
        overallGrid.AddRowChild(null, ownerText);

        // With no theme list, only a note is shown; ThemeSections is still iterated below, so
        // sections appear if it holds any.
        if (automation.IsNoThemeListAvailable)
        {
          overallGrid.AddRowChild(null, new TextBlock { TextWrapping = TextWrapping.Wrap }.Append("(the list of intrinsic theme images is not available for this icon, displaying the image for the default theme only)"));
        }
        else
        {
          var themesListText = new TextBlock { TextWrapping = TextWrapping.Wrap }.Append($"Intrinsic theme images: ");
          // Theme names are comma-joined and closed with a period, e.g. sections A and B give
          // "Intrinsic theme images: A, B."; with no sections the text is just the label and the
          // period.
          for(var i = 0; i < automation.ThemeSections.Count; i++)
          {
            if (i != 0) themesListText.Append(", ");
            themesListText.Append(automation.ThemeSections[i].ThemeName, default(FontStyle), default(FontWeight), Brushes.Navy);
          }
          themesListText.Append(".");
          overallGrid.AddRowChild(null, themesListText);
        }

        // Each theme section is preceded by a 2px separator rule and rendered through its
        // automation's own CreateView.
        foreach (var sectionAutomation in automation.ThemeSections)
        {
          // separator
          overallGrid.AddRowChild(null, new Rectangle { Height = 2, Margin = new Thickness(0, 10, 0, 3) }.SetDynamicResourceValue(Shape.FillProperty, SystemColors.ControlDarkBrushKey));

          // section by theme
          overallGrid.AddRowChild(null, sectionAutomation.CreateView());
        }

        // Large previews of the icon at different resolutions
        overallGrid.AddRowChild(null, new Rectangle { Height = 2, Margin = new Thickness(0, 10, 0, 3) }.SetDynamicResourceValue(Shape.FillProperty, SystemColors.ControlDarkBrushKey));
        // Large previews go into a plain ItemsControl, so each item is shown through the view
        // registered for its type rather than a template given here.
        overallGrid.AddRowChild(null, new ItemsControl()
          { 
            ItemsSource = automation.LargePreviews,
          }
        );

        // Return overall scrolled control
        return new ScrollViewer
        {
          Content = overallGrid, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
      }

      //—————————————————————————— Details Themes Section automation/view ——————————————————————————
      [View(ViewKind.Wpf)]
      public class DetailsThemeSectionView : ViewControl<ThemedIconsToolWindowAutomation.DetailsAutomation.DetailsThemeSectionAutomation>
      {
        /// <summary>
        /// One theme section: a bold theme name header, then the image at natural size, then its
        /// size and source type lines with small spacers between them.
        /// </summary>
        protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.DetailsAutomation.DetailsThemeSectionAutomation automation)
        {
          var section = new StackPanel();
          section.AddChild(new TextBlock { TextWrapping = TextWrapping.Wrap}.Append("ImageTheme [", FontWeights.Bold).Append(new Run(automation.ThemeName){ FontWeight=FontWeights.Bold, Foreground=Brushes.Navy }.SetEditorFontC()).Append("]", FontWeights.Bold));
          section.AddChild(new FrameworkElement { Height = 5 });
          section.AddChild(new WrapPanel() { Orientation = Orientation.Horizontal, Children = 
            {
              new TextBlock { TextWrapping = TextWrapping.Wrap}.Append("Theme image").Append(":"),
              new FrameworkElement { Width = 5 },
              new PixelSnappedDecorator(new Image {Source = automation.ImageSource, Stretch=Stretch.None})
            }
          });
          section.AddChild(new FrameworkElement { Height = 3 });
          // ImageSizeText is cast to string so the Run gets plain text.
          section.AddChild(new TextBlock { TextWrapping = TextWrapping.Wrap}.Append("Image size: ").Append(new Run((string)automation.ImageSizeText).SetEditorFontC()));
          section.AddChild(new FrameworkElement { Height = 3 });
          section.AddChild(new TextBlock { TextWrapping = TextWrapping.Wrap}.Append("Image source type: ").Append(new Run(automation.ImageSourceType.ToString()).SetEditorFontC()));

          return section;
        }
      }

      //—————————————————————————— Details Icons Preview automation/view ——————————————————————————
      [View(ViewKind.Wpf)]
      public class DetailsIconLargePreviewView : ViewControl<ThemedIconsToolWindowAutomation.DetailsAutomation.DetailsIconLargePreviewAutomation>
      {
        /// <summary>
        /// A large preview scales its image with Stretch.Uniform in both directions, so a small
        /// icon is enlarged to fill the space while keeping its aspect ratio.
        /// </summary>
        protected override UIElement OnRenderView(Lifetime lifetime, ThemedIconsToolWindowAutomation.DetailsAutomation.DetailsIconLargePreviewAutomation automation)
        {
          var imageControl = new Image
          {
            Source = automation.ImageSource, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both
          };
          return imageControl;
        }
      }
    }
  }
}
