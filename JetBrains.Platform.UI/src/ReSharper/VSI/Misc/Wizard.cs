/*
 * Defines wizard pages, a model holding an ordered page list and the selected page, and a WPF
 * control whose template shows the pages as tabs. The template mirrors Pages into TabItems and
 * binds the TabControl's selection to SelectedPage through the bridge's maps. It also guards each
 * selection change: the page must be in the list and may be at most one step ahead of the current
 * page. On each selection the page's IsActive is set, ActivatedWithNext fires on forward moves,
 * and tabs further ahead are disabled.
 */
using System;
using System.ComponentModel;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions.Commands;
using JetBrains.Util;

namespace JetBrains.ReSharper.VSI.Misc {
  public class WizardPage {
    /// <summary>
    /// Fired by WizardView's template when this page becomes selected from no selection or from an
    /// earlier page.
    /// </summary>
    public readonly ISimpleSignal ActivatedWithNext = new SimpleSignal(EternalLifetime.Instance, "ActivatedWithNext");
    /// <summary>
    /// WizardView sets it to true under the lifetime of this page's selection.
    /// </summary>
    public readonly IProperty<bool> IsActive = new Property<bool>(EternalLifetime.Instance, "IsActive");
    public string Title;
    public string ToolTip;
    public object Content;

    public WizardPage() {
    }

    /// <summary>
    /// Title becomes the tab header, ToolTip the tab tooltip and Content the tab body.
    /// </summary>
    public WizardPage(string title, string toolTip = null, object content = null) : this() {
      Title = title;
      ToolTip = toolTip;
      Content = content;
    }
  }

  public class WizardUidata : INotifyPropertyChanged {
    private readonly Lifetime myLifetime;
    public readonly ListEvents<WizardPage> Pages;
    public readonly IProperty<WizardPage> SelectedPage;

    public WizardUidata(Lifetime lifetime) {
      myLifetime = lifetime;
      Pages = new ListEvents<WizardPage>(lifetime, "WizardPages");
      SelectedPage = new Property<WizardPage>(lifetime, "SelectedPage");

      // The first page added while nothing is selected becomes selected; later additions leave the
      // selection alone, so adding A then B selects A.
      Pages.AddRemove.Advise_Add(lifetime, args => {
        if (SelectedPage.Value == null)
          SelectedPage.Value = args.Value;
      });
    }
    /// <summary>
    /// Empty accessors: handlers are accepted but never stored or raised.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged {
      add { }
      remove { }
    }
  }

  public class WizardView : System.Windows.Controls.Control {
    /// <summary>
    /// Registers CreateTemplate as the template factory for WizardView instances whose data is a
    /// WizardUidata.
    /// </summary>
    static WizardView() {
      TemplateProperty.OverrideMetadata(typeof(WizardView),
        new System.Windows.FrameworkPropertyMetadata(AvalonTemplates.SetTemplate<WizardUidata, WizardView>(new System.Windows.Controls.ControlTemplate(), CreateTemplate))
      );
    }

    /// <summary>
    /// Every subscription and binding below lives for the template's lifetime.
    /// </summary>
    private static System.Windows.UIElement CreateTemplate(Lifetime lifetime, WizardUidata uidata, WizardView view) {
      var tabControl = new System.Windows.Controls.TabControl();
      var tabItems = new ListEvents<System.Windows.Controls.TabItem>(lifetime, "TabItems");
      Func<WizardPage, System.Windows.Controls.TabItem> map = page =>
        new System.Windows.Controls.TabItem {
          Header = page.Title,
          ToolTip = page.ToolTip,
          Content = page.Content
        };
      // Maps each page to a TabItem and keeps both lists in step; its two lookup maps are what the
      // selection binding, validation and tab enabling use.
      var bridge = new ListBridge<WizardPage, System.Windows.Controls.TabItem>(lifetime, uidata.Pages, tabItems, map, JetFunc<WizardPage>.True, ListBridge.MappingInfo.TwoWay, null);
      tabControl.ItemsSource = tabItems;

      var selectedItemProperty = DependencyPropertyWrapper.Create<object>(lifetime, tabControl, System.Windows.Controls.Primitives.Selector.SelectedItemProperty, true);
      // A selected object that is not a TabItem maps to a null page, and a null page clears the
      // tab selection.
      PropertyBinding.CreateBidirectional(lifetime, selectedItemProperty,
        uidata.SelectedPage,
        item => item is System.Windows.Controls.TabItem ? bridge.MapTargetToSource[(System.Windows.Controls.TabItem)item] : null,
        page => page == null ? null : bridge.MapSourceToTarget[page]);

      // Going back any distance is allowed. With page 1 selected, selecting 2 passes (2-1 is not
      // above 1) and selecting 3 throws; with no selection, any listed page passes.
      uidata.SelectedPage.BeforeChange.Advise_NoAcknowledgement(lifetime, args => {
        if (args.New != null) {
          var newIndex = uidata.Pages.IndexOf(args.New);
          if (newIndex < 0)
            throw new InvalidOperationException("Cannot select a page which does not belog to the wizard pages list.".FormatEx());
          var oldIndex = uidata.Pages.IndexOf(uidata.SelectedPage.Value);
          if (oldIndex >= 0 && newIndex-1 > oldIndex)
            throw new InvalidOperationException("Cannot select more than one page forward from the current one.".FormatEx());
        }
      });

      // Goes to the previous page; not available on the first page or for pages outside the list.
      new DelegateCommand<WizardPage>(page => {
        if (page == null)
          return;
        var index = uidata.Pages.IndexOf(page);
        if (index <= 0)
          return;
        uidata.SelectedPage.Value = uidata.Pages[index-1];
      }, page => page != null && uidata.Pages.IndexOf(page) > 0);
      
      // Goes to the next page; not available on the last page or for pages outside the list.
      new DelegateCommand<WizardPage>(page => {
        if (page == null)
          return;
        var index = uidata.Pages.IndexOf(page);
        if (index < 0 || index >= uidata.Pages.Count - 1)
          return;
        uidata.SelectedPage.Value = uidata.Pages[index + 1];
      }, page => {
        if (page == null)
          return false;
        var index = uidata.Pages.IndexOf(page);
        return index >= 0 && index < uidata.Pages.Count - 1;
      });

      // Available only on the last page, and its execution does nothing.
      new DelegateCommand<WizardPage>(page => { }, page => page != null && uidata.Pages.IndexOf(page) == uidata.Pages.Count - 1);

      uidata.SelectedPage.Change.Advise_HasNew(lifetime, args => {
        // Ensure the value belongs to the pages collection.
        if (args.New == null)
          return;
        bridge.MapSourceToTarget.GetValue(args.New, "The selected page is not present in the pages list."); // may throw
      });

      uidata.SelectedPage.ForEachValue(lifetime, (lifeSelected, page) => {
        if (page != null)
          page.IsActive.SetValue(lifeSelected, true);
      });

      uidata.SelectedPage.Change.Advise(lifetime, args => {
        if (args.GetNewOrNull() == null)
          return;
        // Moving from page 1 to 2, or making a first selection, fires the signal; moving from 2
        // back to 1 does not.
        if (args.GetOldOrNull() == null || uidata.Pages.IndexOf(args.Old) < uidata.Pages.IndexOf(args.New))
          args.New.ActivatedWithNext.Fire();
      });

      // Tabs up to one past the selected page stay enabled: with page 1 selected, tabs 0 to 2 are
      // enabled and 3 onward disabled; with nothing selected, only tab 0 is enabled.
      Action update = () => {
        var selectedPage = uidata.SelectedPage.Value;
        int selectedIndex = selectedPage != null ? uidata.Pages.IndexOf(selectedPage) : -1;
        for (int index = 0; index < uidata.Pages.Count; index++) {
          var tabItem = bridge.MapSourceToTarget.TryGetValue(uidata.Pages[index]);
          if (tabItem != null)
            tabItem.IsEnabled = index <= selectedIndex + 1;
        }
      };
      // Recomputed both when the selection changes and when pages are added or removed.
      uidata.SelectedPage.Change.Advise(lifetime, update);
      uidata.Pages.AddRemove.Advise(lifetime, update);

      return tabControl;
    }
  }
}
