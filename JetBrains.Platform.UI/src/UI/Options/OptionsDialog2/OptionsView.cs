/*
 * Builds an options dialog as a WPF control in code: a pages tree on the left, a draggable
 * splitter, and a page view on the right with a title bar, a list of child pages and the page
 * content. The static constructor installs CreateTemplate as the control template, and it receives
 * the OptionsUidata view model and a lifetime. The builders subscribe to that model's properties
 * for that lifetime. The tree selection is linked both ways to SelectedPageForTree, which feeds
 * the child-page list, while SelectedPageInContextForPreview drives the title, indicator and
 * content area.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Controls.Misc;
using JetBrains.UI.Controls.TreeListView;
using JetBrains.UI.Extensions;
using JetBrains.UI.RichText;
using JetBrains.UI.Settings;
using JetBrains.Util.Special;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class OptionsView : Control
  {
    /// <summary>
    /// Backing field for ListenKeyboardOn, kept so the value survives even when no search box
    /// exists to receive it.
    /// </summary>
    FrameworkElement listenKeyboardOn;
    public FrameworkElement ListenKeyboardOn
    {
      get { return listenKeyboardOn; }
      set
      {
        // The value goes to the search box only when one is present, and is always stored in the
        // field as well.
        if (searchTextBox != null) searchTextBox.ListenKeyboardOn = value;
        listenKeyboardOn = value;
      }
    }
    
    SearchTextBox searchTextBox;

    public OptionsView()
    {
      // A DataTemplate keyed by type applies to every RichText value shown through a
      // ContentPresenter in this control, so such values render as a RichTextPresenter. The
      // path-less binding binds the presenter to the data item itself.
      var richTextDataTemplate = new DataTemplate(typeof(RichText.RichText));
      var binding = new Binding { Mode = BindingMode.OneWay };
      var visualTreeRichTextPresenter = new FrameworkElementFactory(typeof(RichTextPresenter));
      visualTreeRichTextPresenter.SetBinding(RichTextPresenter.RichTextProperty, binding);
      visualTreeRichTextPresenter.SetValue(RichTextPresenter.IsKeyAccessedProperty, true);
      richTextDataTemplate.VisualTree = visualTreeRichTextPresenter;
      var resources = new ResourceDictionary();
      resources.Add(new DataTemplateKey(typeof(RichText.RichText)), richTextDataTemplate);
      // Assigning a new dictionary replaces whatever Resources held before rather than merging
      // into it.
      Resources = resources;
    }

    static OptionsView()
    {
      // Overriding the Template default means every OptionsView gets the code-built template
      // without any XAML. SetTemplate wraps CreateTemplate so it is called with a lifetime, the
      // OptionsUidata and the view.
      TemplateProperty.OverrideMetadata(
        typeof(OptionsView), new FrameworkPropertyMetadata(
          AvalonTemplates.SetTemplate<OptionsUidata, OptionsView>(
            new ControlTemplate(), CreateTemplate)));
    }


    static UIElement CreateTemplate(Lifetime lifetime, OptionsUidata uidata, OptionsView view)
    {
      // Row 0 sizes to its content and row 1 takes the remaining height.
      var grid = new Grid();
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), });
      // Columns 0 and 4 start at 250 px and cannot shrink below 100 px, and column 2 is the
      // auto-sized splitter column. Extra width is split 0.1 : 1e6 between columns 1 and 3. With
      // 1000 px spare, column 3 gets about 999.9999 px and column 1 about 0.0001 px, so the page
      // side absorbs nearly all resizing.
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250), MinWidth = 100 });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1e6, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250), MinWidth = 100 });
      grid.AddChild(CreateTemplate_PagesTree(lifetime, uidata, view).InGrid(0, 1, 2, 1));
      grid.AddChild(CreateTemplate_PageView(lifetime, uidata).InGrid(3, 1, 2, 1));
      // Because HorizontalAlignment is not Stretch, the splitter resizes columns. PreviousAndNext
      // makes it trade width between the columns on either side of its own column.
      grid.AddChild(new GridSplitter {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Stretch,
        Width = 5, ResizeBehavior = GridResizeBehavior.PreviousAndNext}
      .InGrid(2, 0, 1, 2));
      return grid;
    }
    
    static UIElement Create_PagesList(Lifetime lifetime, OptionsUidata uidata)
    {
      var list = new OptionsPageList { Margin = new Thickness(9) };
      // The list is recomputed on every change of SelectedPageForTree and shows that page's
      // children. A null selection clears it.
      uidata.SelectedPageForTree.Change.Advise(lifetime, () => {
        list.Pages = uidata.SelectedPageForTree.Value != null ? uidata.SelectedPageForTree.Value.Children : null;
      });
      // Picking a page in the list writes SelectedPageForTree. That moves the tree selection
      // through the two-way binding and re-runs the handler above, so the list then shows the
      // picked page's children.
      list.PageRequested += (s, e) => { uidata.SelectedPageForTree.Value = e.Value; };
      return list;
    }

    static UIElement CreateTemplate_PageView(Lifetime lifetime, OptionsUidata uidata)
    {
      var grid = new Grid();
      DockPanel dockTitle;
      var borderForTitle = new Border {
        Background = SystemColors.ControlDarkBrush, Padding = new Thickness(10, 3, 10, 3),
        Child = dockTitle = new DockPanel()};
      grid.AddRowChild(null, borderForTitle);
      var settingsindicator = new ContentControl().Dock(Dock.Left);
      dockTitle.AddChild(settingsindicator);
      var title = new RunBindable { FontWeight = FontWeights.Bold };
      dockTitle.AddChild(new TextBlock(title) { Foreground = SystemColors.ControlLightLightBrush, TextWrapping = TextWrapping.Wrap });
      // The title bar is visible only while a preview page is selected.
      PropertyBinding.CreateIsNotNull(uidata.SelectedPageInContextForPreview, lifetime).FlowIntoVisibility(lifetime, borderForTitle);
      // The title text follows the selected page's Title and falls back to an empty string when
      // nothing is selected.
      uidata.SelectedPageInContextForPreview.Select(lifetime, "ToTitle", pageuidata => pageuidata != null ? pageuidata.Title : "").FlowInto(lifetime, title.Text);
      // Each non-null page gets its own lifetime, and the indicator subscription is tied to it
      // rather than to the view's lifetime. The indicator is taken from the created page only when
      // it implements IOptionsAutomation2, and is null otherwise.
      uidata.SelectedPageInContextForPreview.ForEachValue_NotNull(lifetime, (lifePageuidata, pageuidata) => {
        pageuidata.CreatedOptionsPage.Select<IOptionsPage, object>(lifePageuidata, "ToIndicator", page => (page as IOptionsAutomation2).IfNotNull(automation => automation.Indicator)).FlowInto(lifePageuidata, settingsindicator, ContentControl.ContentProperty);
      });
      grid.AddChild(Create_PagesList(lifetime, uidata).InGrid(0, 1));
      Border borderForContent;
      grid.AddRowChild("*", borderForContent = new Border());
      // The content area is rebuilt for every selection change. Null shows a hint text, and
      // anything else gets content built with that selection's lifetime.
      uidata.SelectedPageInContextForPreview.ForEachValue(lifetime, (lifetime1, pageuidata) => {
        if (pageuidata == null)
        {
          borderForContent.Child = new TextBlock().Append("Select a page in the tree to edit its options.");
          return;
        }
        borderForContent.Child = CreateTemplate_PageView_Content(lifetime1, pageuidata);
      });
      return grid;
    }

    static UIElement CreateTemplate_PageView_Content(Lifetime lifetime, OptionsPageInOptionsContextUidata uidata)
    {
      // The page supplies its own ControlTemplate, so this control only hosts it.
      return new ContentControl { Template = uidata.PageViewTemplate };
    }

    private static UIElement CreateTemplate_PagesTree(Lifetime lifetime, OptionsUidata uidata, OptionsView optionsView)
    {
      var tree = new TreeListViewWithDataContext();
      // The selector runs per item. Non-page items get no template, pages in TopLevelPagesInTree
      // get the bold root template, and all others get the icon-and-name template. A new
      // DataTemplate is created on each call.
      DataTemplateSelectorDelegate dataTemplateSelector = new DataTemplateSelectorDelegate((optionPage, doo) => {
        var pagews = optionPage as OptionsPageWithoutContextUidata;
        if (pagews == null) return null;
        if (!uidata.TopLevelPagesInTree.Contains(pagews))
          return new DataTemplate().SetTemplate<OptionsPageWithoutContextUidata, UIElement>(CreateTemplate_PagesTree_Item);
        return new DataTemplate().
          SetTemplate<OptionsPageWithoutContextUidata, UIElement>(CreateTemplate_PagesTree_RootItem);
      });
      tree.Columns.Add(new TreeListViewColumn
      {
        Header = "Page",
        CellTemplateSelector = dataTemplateSelector,
      });
      tree.ItemsSource = uidata.TopLevelPagesInTree;
      tree.ChildrenBinding =
        new Binding().Path((OptionsPageWithoutContextUidata vm) => vm.Children);
      tree.IsTopLevelLocked = true;
      tree.ExpandAll(1);
      var menu = new ContextMenu();
      var pathItem = new MenuItem {Header = "Copy Path"};
      pathItem.Click += (s, a) => {
        // Builds the path from the first selected node up through its ancestors, joined by " → ".
        // The walk stops at a parent that is missing or whose source object is not an
        // OptionsPageWithoutContextUidata, so only page nodes appear in the path. Nothing is
        // copied if nothing is selected.
        var firstSelected = tree.SelectedNodes.FirstOrDefault();
        if (firstSelected == null) return;
        System.Windows.Forms.Clipboard.SetText(firstSelected.PathName(" → ", node => node.SourceObject.ToString(), child => {
          if (child.Parent == null || !(child.Parent.SourceObject is OptionsPageWithoutContextUidata)) return null;
          return child.Parent;
        }));
      };
      menu.Items.Add(pathItem);
      tree.ContextMenu = menu;

      // This two-way link is what lets selections made in the page list show up in the tree, and
      // tree clicks reach the model.
      PropertyBinding.CreateBidirectional(lifetime, uidata.SelectedPageForTree, tree.SelectedItem);

      // Row 0 sizes to its content, and the bordered tree fills row 1.
      var panel = new Grid { };
      panel.RowDefinitions.Add(new RowDefinition {
        Height = new GridLength(1, GridUnitType.Auto)});
      panel.RowDefinitions.Add(new RowDefinition {
        Height = new GridLength(1, GridUnitType.Star)});
      Border treeWrapper;
      panel.Children.Add(treeWrapper = new Border
      {
        BorderBrush = new SolidColorBrush(Colors.DarkGray),
        BorderThickness = new Thickness(1),
        Child = tree
      });
      Grid.SetRow(treeWrapper, 1);

      tree.Focusable = true;
      // Background priority defers scrolling until higher-priority dispatcher work such as layout
      // has run, so the selected node can be brought into view. If nothing is selected, nothing
      // happens.
      tree.Dispatcher.BeginInvoke((Action) (() => {
        var selected = tree.SelectedNodes.FirstOrDefault();

        if (selected != null)
        {
          tree.EnsureVisible(selected);
        }        
      }), DispatcherPriority.Background);
      return panel;
    }

    private static UIElement CreateTemplate_PagesTree_Item(Lifetime lifetime, OptionsPageWithoutContextUidata uidata, UIElement templatedParent)
    {
      var stackPanel = new StackPanel {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left
      };

      // The 3 px spacer separates the icon from the page name.
      stackPanel.AddChild(new ContentPresenter { Content = uidata.Icon, VerticalAlignment = VerticalAlignment.Center });
      stackPanel.AddChild(new FrameworkElement {Width = 3});

      stackPanel.AddChild(new TextBlock { Text = uidata.Name, VerticalAlignment = VerticalAlignment.Center });
      return stackPanel;
    }

    /// <summary>
    /// Root pages show only a bold name with no icon. The 1 px top and 2 px bottom margins add a
    /// little vertical room.
    /// </summary>
    private static UIElement CreateTemplate_PagesTree_RootItem(Lifetime lifetime, OptionsPageWithoutContextUidata uidata, UIElement templatedParent)
    {
      var stackPanel = new StackPanel {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left
      };
      stackPanel.AddChild(new TextBlock {
        Text = uidata.Name,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 1, 0, 2),
      });
      return stackPanel;
    }

    /// <summary>
    /// Builds a menu bar: "Moar" lists the settings layers available for a new tab, and "Manage"
    /// holds the dialog-level commands.
    /// </summary>
    private static UIElement CreateTemplate_ContextsTabs(Lifetime lifetime, OptionsUidata uidata)
    {
      var panel = new Grid();
      Menu menu;
      panel.AddColumnChild(null, menu = new Menu());
      MenuItem moreMenu;
      menu.Items.Add(moreMenu = new MenuItem { Header = "Moar" });
      moreMenu.ItemsSource = uidata.SettingsLayersForAddTabMenu;
      // Each layer is shown by its display name, and the default layer is shown in bold. The name
      // is read once and is not bound to later changes.
      moreMenu.ItemTemplate = new DataTemplate().SetTemplate<UserFriendlySettingsLayerUidata, ContentPresenter>((lifeCtx, uidataCtx, menuitem) => {
        var title = new TextBlock(new Run(uidataCtx.DisplayName.Value));
        if (uidataCtx.IsDefault) title.FontWeight = FontWeights.Bold;
        return title;
      });
      moreMenu.ItemContainerStyle = new Style();
      menu.Items.Add(new MenuItem { Header = "Manage", Items = {
        new MenuItem { Header = "Import & Export…", Command = uidata.CommandImportExport },
        new MenuItem { Header = "Settings Files…", Command = uidata.CommandManageSettingsFiles },
        new MenuItem { Header = "Troubleshooting…", Command = uidata.CommandTroubleshoot },
      }});
      return panel;
    }

    private static UIElement CreateTemplate_ContextsTabs_Tab(Lifetime lifetime, UserFriendlySettingsLayerUidata uidata, UIElement parent)
    {
      // A tab header made of the layer's display name followed by a 5 px spacer.
      var titlePanel = new StackPanel { Orientation = Orientation.Horizontal };
      titlePanel.AddChild(new TextBlock().Append(uidata.DisplayName.Value));
      titlePanel.AddChild(new FrameworkElement { Width = 5 });
      return titlePanel;
    }

    /// <summary>
    /// A reusable counterpart to the inline selector in CreateTemplate_PagesTree. Here, whether a
    /// page is a root is decided by the predicate passed in rather than by membership in a list.
    /// </summary>
    private class PagesTreeDataTemplateSelector : DataTemplateSelector
    {
      private Func<OptionsPageWithoutContextUidata, bool> isRootDefiner;

      public PagesTreeDataTemplateSelector(Func<OptionsPageWithoutContextUidata, bool> isRootDefiner)
      {
        this.isRootDefiner = isRootDefiner;
      }

      /// <summary>
      /// Returns null unless the container is a FrameworkElement and the item is a page. Otherwise
      /// it builds a fresh root or regular item template depending on the predicate.
      /// </summary>
      public override DataTemplate SelectTemplate(object item, DependencyObject container)
      {
        var containerFE = container as FrameworkElement;
        OptionsPageWithoutContextUidata pagews = item as OptionsPageWithoutContextUidata;
        if (containerFE != null && pagews != null)
        {
          if (isRootDefiner(pagews))
          {
            return new DataTemplate().SetTemplate<OptionsPageWithoutContextUidata, UIElement>(CreateTemplate_PagesTree_RootItem);
          }
          return new DataTemplate().SetTemplate<OptionsPageWithoutContextUidata, UIElement>(CreateTemplate_PagesTree_Item);
        }
        return null;
      }
    }
  }
}
