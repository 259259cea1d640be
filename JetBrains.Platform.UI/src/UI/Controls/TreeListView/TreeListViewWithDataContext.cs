/*
 * A TreeListView that publishes its selection to the data-context system. Each data-rules request
 * gets two rules: one gives the selected items as a list, and the other gives a single selected
 * item only when exactly one item is selected. It also wraps SelectedItemProperty as an IProperty
 * that lives as long as the control.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon.DataContext;
using JetBrains.UI.Avalon.TreeListView;
using JetBrains.Util.Special;

namespace JetBrains.UI.Controls.TreeListView
{
  public class TreeListViewWithDataContext : Avalon.TreeListView.TreeListView
  {
    public readonly IProperty<object> SelectedItem;

    public TreeListViewWithDataContext()
    {
      AddHandler(GetDataRulesEventArgs.GetDataRulesEvent, (GetDataRulesEventArgs.GetDataRulesEventHandler) ((sender, args) =>
        {
          // Handled is cleared so the request keeps routing and enclosing elements can add their
          // own rules.
          args.Handled = false;
          DataRules.AddRule(args.DataRules, "TreeListView.SelectedItems", DataConstants.SelectedItems, context => SelectedItems.ToList());
          // Reads SelectedItems back through the context, so it follows whichever rule supplies
          // them. No items, or two or more, give null.
          DataRules.AddRule(args.DataRules, "TreeListView.SingleSelectedItem", DataConstants.SingleSelectedItem, context =>
          context.GetData(DataConstants.SelectedItems)
            .IfNotNull(items => items.Count == 1 ? items.Single() : null));
        }));
      SelectedItem = DependencyPropertyWrapper.Create<object>(EternalLifetime.Instance, this, Avalon.TreeListView.TreeListView.SelectedItemProperty, true);
    }
    public static class DataConstants
    {
      public static readonly DataConstant<object> SingleSelectedItem = new DataConstant<object>("TreeListView.SingleSelectedItem");
      public static readonly DataConstant<IList<object>> SelectedItems = new DataConstant<IList<object>>("TreeListView.SelectedItems");
    }
  }
}
