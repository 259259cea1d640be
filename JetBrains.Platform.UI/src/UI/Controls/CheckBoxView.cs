/*
 * Renders a check box for a check-box automation: its label and checked state are bound to the
 * automation's properties, and a style collapses or disables the box when the automation asks.
 * Every change of data context, enablement or visibility is copied back into the data context when
 * it is an ICheckBoxDisabledNoCheckViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.UI.Wpf;
using JetBrains.Util;

using CheckBox = System.Windows.Controls.CheckBox;

namespace JetBrains.UI.Controls
{
  [View(ViewKind.Wpf)]
  public class CheckBoxView : ViewControl<CheckBoxAutomation>
  {
    /// <summary>
    /// Copies the control's actual enabled and visible state into the view model. A data context of
    /// any other type, or null, is left alone.
    /// </summary>
    static Action<FrameworkElement> FBindToSource = (elem) =>
    {
      var vm = elem.DataContext as ICheckBoxDisabledNoCheckViewModel;
      if (vm == null)
        return;

      vm.IsEnabled.Value = elem.IsEnabled;
      vm.IsVisible.Value = elem.IsVisible;
    };

    protected override System.Windows.UIElement OnRenderView(Lifetime lifetime, CheckBoxAutomation automation)
    {
      var visibilityTrigger = new DataTrigger
      {
        Binding = new Binding().Path((ICheckBoxAutomation c) => c.ShouldBeHidden.Value),
        Value = true,
        Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) }
      };

      var enabledTrigger = new DataTrigger
      {
        Binding = new Binding().Path((ICheckBoxAutomation c) => c.ShouldBeDisabled.Value),
        Value = true,
        Setters = { new Setter(IsEnabledProperty, false) }
      };

      var check = new CheckBox();
      check.Bind(System.Windows.Controls.ContentControl.ContentProperty, new Binding().Path((ICheckBoxAutomation c) => c.Text.Value));
      // Two-way, so a user's click writes the new state back into IsCheckedForChildControl.
      check.Bind(ToggleButton.IsCheckedProperty, new Binding().Path((ICheckBoxAutomation c) => c.IsCheckedForChildControl.Value).Mode(BindingMode.TwoWay));

      // When a trigger disables or collapses the box, these events fire too, so the view model
      // does not keep stale values.
      check.DataContextChanged += (sender, args) => FBindToSource(check);
      check.IsEnabledChanged += (sender, args) => FBindToSource(check);
      check.IsVisibleChanged += (sender, args) => FBindToSource(check);

      check.Style = new Style {Triggers = {visibilityTrigger, enabledTrigger}};

      return check;
    }
  }
}
