/*
 * Adds a "Group by" label and drop-down to an action bar, fills it with the given groupings, and
 * wires it so a choice calls the supplied callback and records the chosen index. The drop-down is
 * as wide as its widest name, opens itself on focus, and on creation applies the remembered
 * grouping unless a product configuration's value starts with "Test".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.TreeModels;
using JetBrains.UI;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  public static class TreeModelBrowserUtil
  {
    public static ICustomStripComboBox AddGroupingBox<T>(IActionBar bar, IEnumerable<TreeModelGrouping<T>> groupings,
      Action<TreeModelGrouping<T>> applyGrouping, IProperty<int> defaultIndexProperty) where T : class
    {
      // A splitter separates the new controls only when the bar already holds actions.
      if (bar.ActionGroup.Actions.Any()) bar.InsertSplitter(int.MaxValue);
      bar.InsertLabel(int.MaxValue, "&Group by:", null);

      var stripComboBox = bar.InsertComboBox(int.MaxValue);
      var groupsCombo = stripComboBox.ComboBox;
      // Width starts at 150 pixels and grows to the widest measured name, e.g. names of 120 and
      // 180 pixels give 180; the vertical scroll bar width is then added on top.
      var width = 150;
      using (var gContainer = GraphicsContainer.FromScreen())
      {
        var font = groupsCombo.Font;
        foreach (var grouping in groupings)
          width = Math.Max(gContainer.Graphics.MeasureString(grouping.Name, font).ToSize().Width, width);
      }
      groupsCombo.Width = width + SystemInformation.VerticalScrollBarWidth;

      groupsCombo.DisplayMember = "Name";
      groupsCombo.DropDownStyle = ComboBoxStyle.DropDownList;
      groupsCombo.FormattingEnabled = true;
      // The combo binds to a copy, so groupings is enumerated twice (here and while measuring),
      // and SelectedItem is always a TreeModelGrouping<T>.
      groupsCombo.DataSource = new List<TreeModelGrouping<T>>(groupings);

      // Opening is posted with BeginInvoke so it runs after focus handling finishes; the
      // DroppedDown check keeps an open list from being set again.
      groupsCombo.GotFocus += delegate
      {
        groupsCombo.BeginInvoke((MethodInvoker) (() =>
          {
            if (!groupsCombo.DroppedDown) groupsCombo.DroppedDown = true;
          }));
      };
      // SelectionChangeCommitted fires on a user choice, not on setting SelectedIndex in code, so
      // the initial grouping below is applied explicitly.
      groupsCombo.SelectionChangeCommitted += (_, __) =>
        {
          var groupInput = (TreeModelGrouping<T>) groupsCombo.SelectedItem;
          applyGrouping(groupInput);

          if (defaultIndexProperty != null) defaultIndexProperty.Value = groupsCombo.SelectedIndex;
        };

      // Under any configuration whose value begins with "Test" (ignoring case), or with no
      // groupings, nothing is preselected and applyGrouping is not called.
      if (!PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase)) &&
          groupsCombo.Items.Count > 0)
      {
        var index = defaultIndexProperty == null ? 0 : defaultIndexProperty.Value;
        // An out-of-range stored index falls back to the first entry, e.g. a saved 5 with three
        // groupings selects index 0.
        if (index < 0 || index >= groupsCombo.Items.Count) index = 0;
        groupsCombo.SelectedIndex = index;
        applyGrouping((TreeModelGrouping<T>) groupsCombo.SelectedItem);
      }
      return stripComboBox;
    }
  }
}
