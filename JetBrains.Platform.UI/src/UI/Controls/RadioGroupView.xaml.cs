/*
 * Builds in code the WPF template that shows a radio group: an optional label, an optional check
 * box, and a list of radio buttons, each followed by its own panel of dependent items. The
 * template is registered once in the static constructor. Every element binds by path to the view
 * model held in DataContext, which is either passed to the constructor or built by SetModel from a
 * generic group model. The outer template binds against IRadioGroupViewModel, and the per-item
 * template binds against IRadioGroupButtonViewModel, one for each entry of RadioButtonViewModels.
 * The view model's orientation drives both the direction of each panel and its indentation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.UI.Options.Helpers;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.Controls
{
  [View(ViewKind.Wpf)]
  public class RadioGroupView : Control, IView<RadioGroupViewModel>
  {
    static RadioGroupView()
    {
      // Overriding the Template metadata for this type makes the code-built template the default
      // for every RadioGroupView, with no XAML style needed.
      TemplateProperty.OverrideMetadata(typeof(RadioGroupView), new FrameworkPropertyMetadata(
        new ControlTemplate().SetTemplate(CreateTemplate)));
    }

    public RadioGroupView()
    {
    }

    public RadioGroupView(IRadioGroupViewModel viewmodel) // just to be able to write AttachView(new RadioGroupView(viewmodel))
      : this()
    {
      DataContext = viewmodel;
    }

    public RadioGroupView SetModel<TValue>(RadioGroupModel<TValue> model, Orientation orientation = Orientation.Horizontal)
    {
      // The nested initializer sets Value on the PanelOrientation property the new view model
      // already owns, horizontal unless stated. This happens before DataContext is assigned, so
      // the first binding pass sees the chosen orientation. The view model reuses the group
      // model's own lifetime.
      DataContext = new RadioGroupViewModel<TValue>(model.Lifetime, model) { PanelOrientation = { Value = orientation } };
      return this;
    }

    private static UIElement CreateTemplate()
    {
      #region StackPanel stackPanel

      var stackPanel = new StackPanel();
      {
        stackPanel.Margin = new Thickness(1);
        stackPanel.Bind(StackPanel.OrientationProperty, new Binding().Path((IRadioGroupViewModel m) => m.PanelOrientation.Value));

        #region Label lblDefault

        var lblDefault = new Label();
        {
          stackPanel.AddChild(lblDefault);
          lblDefault.Bind(ContentControl.ContentProperty, new Binding().Path((IRadioGroupViewModel m) => m.Label.Value));
          // BooleanToVisibilityConverter maps false to Collapsed, so a hidden label takes no space
          // in the stack.
          lblDefault.Bind(VisibilityProperty, new Binding { Converter = new BooleanToVisibilityConverter() }.Path((IRadioGroupViewModel m) => m.IsLabelVisible.Value));
        }

        #endregion

        #region CheckBoxDisabledNoCheck2 checkBox

        var checkBox = new CheckBoxDisabledNoCheck2();
        {
          stackPanel.AddChild(checkBox);
          checkBox.Bind(CheckBoxDisabledNoCheck2.ContentProperty, new Binding().Path((IRadioGroupViewModel m) => m.Label.Value));
          // The two-way binding lets the check box both show and change the logical checked state
          // held in the view model.
          checkBox.Bind(CheckBoxDisabledNoCheck2.IsCheckedLogicallyDependencyProperty, new Binding().Mode(BindingMode.TwoWay).Path((IRadioGroupViewModel m) => m.IsCheckBoxCheckedLogically.Value));
          // With OneWayToSource, the check box only writes how it currently appears into
          // IsCheckBoxCheckedVisually and never reads that property back.
          checkBox.Bind(CheckBoxDisabledNoCheck2.IsAppearingCheckedDependencyProperty, new Binding().Mode(BindingMode.OneWayToSource).Path((IRadioGroupViewModel m) => m.IsCheckBoxCheckedVisually.Value));
          checkBox.Bind(VisibilityProperty, new Binding { Converter = new BooleanToVisibilityConverter() }.Path((IRadioGroupViewModel m) => m.IsCheckBoxVisible.Value));
          checkBox.Margin = new Thickness(0, 5, 0, 4);
        }
        #endregion

        #region Border border

        var border = new Border();
        {
          stackPanel.AddChild(border);
          // In vertical layout the radio list is padded by IndentLeft on both left and right. In
          // horizontal layout it gets zero padding, so the buttons sit directly after the check
          // box.
          border.Bind(Border.PaddingProperty, new Binding().Path((IRadioGroupViewModel m) => m.PanelOrientation.Value).Converter<Orientation, Thickness>(orient => orient == Orientation.Vertical
            ? new Thickness(Options.Helpers.Controls.IndentLeft, 0, Options.Helpers.Controls.IndentLeft, 0) : new Thickness()));

          #region ItemsControl radioButtonsItemsControl

          var radioButtonsItemsControl = new ItemsControl();
          {
            border.Child = radioButtonsItemsControl;

            #region ItemsPanelTemplate panelTemplate

            var panelTemplate = new ItemsPanelTemplate();
            {
              radioButtonsItemsControl.ItemsPanel = panelTemplate.SetTemplateManually(fac =>
                                              {
                                                fac.Type = typeof(StackPanel);
                                                // The items panel inherits the ItemsControl's
                                                // DataContext, the group view model, so the buttons
                                                // stack in the same direction as the outer panel.
                                                fac.SetBinding(StackPanel.OrientationProperty, new Binding().Path((IRadioGroupViewModel m) => m.PanelOrientation.Value));
                                              });
            }
            #endregion

            // Each entry of the list is rendered by CreateRadioButtonTemplate with that entry as
            // its DataContext, so the bindings there resolve against the button view model.
            radioButtonsItemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding().Path((IRadioGroupViewModel m) => m.RadioButtonViewModels));
            radioButtonsItemsControl.ItemTemplate = new DataTemplate().SetTemplate(CreateRadioButtonTemplate);
          }
          #endregion
        }

        #endregion

        return stackPanel;
      }

      #endregion Panel
    }

    private static UIElement CreateRadioButtonTemplate()
    {
      #region StackPanel

      var panel = new StackPanel();
      {
        panel.Bind(StackPanel.OrientationProperty, new Binding().Path((IRadioGroupButtonViewModel m) => m.PanelOrientation.Value));
        // When ShouldBeDisabled is true the trigger disables the whole panel, including the radio
        // button and its dependent items. When it is false, IsEnabled is left as inherited.
        panel.Style = new Style
        {
          Triggers = {
              new DataTrigger
              {
                Binding = new Binding().Path((IRadioGroupButtonViewModel m) => m.ShouldBeDisabled.Value),
                Value = true,
                Setters = { 
                  new Setter(IsEnabledProperty, false),
                }
              }
            }
        };

        #region RadioButton

        var radioButton = new RadioButton();
        {
          radioButton.Margin = new Thickness(0, 1, 0, 1);
          panel.Children.Add(radioButton);

          radioButton.Bind(ContentControl.ContentProperty, new Binding().Path((IRadioGroupButtonViewModel m) => m.Label.Value));
          // The back conversion turns a null (indeterminate) IsChecked into false, so the view
          // model's bool never receives a null.
          radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding().Path((IRadioGroupButtonViewModel m) => m.IsChecked.Value)
            .Converter<bool, bool?>(b => b, b => b != null && (bool)b));
        }
        #endregion

        #region Border

        var border = new Border();
        {
          panel.Children.Add(border);
          // Uses the same rule as the group level: vertical gives IndentLeft on both sides, and
          // horizontal gives none.
          border.Bind(Border.PaddingProperty, new Binding().Path((IRadioGroupButtonViewModel m) => m.PanelOrientation.Value).Converter<Orientation, Thickness>(orient => orient == Orientation.Vertical
            ? new Thickness(Options.Helpers.Controls.IndentLeft, 0, Options.Helpers.Controls.IndentLeft, 0) : new Thickness()));

          #region ItemsControl additionalItemsControl
          var additionalItemsControl = new ItemsControl();
          {
            border.Child = additionalItemsControl;
            additionalItemsControl.Margin = new Thickness(0, 2, 0, 2);

            #region ItemsPanelTemplate panelTemplate
            var panelTemplate = new ItemsPanelTemplate();
            {
              additionalItemsControl.ItemsPanel = panelTemplate.SetTemplateManually(fac =>
                              {
                                fac.Type = typeof(StackPanel);
                                // This binds to the button's PanelOrientation, which is the
                                // parent's property object, so dependent items follow the group's
                                // direction.
                                fac.SetBinding(StackPanel.OrientationProperty,
                                   new Binding().Path((IRadioGroupButtonViewModel m) => m.PanelOrientation.Value));
                              });

            }
            #endregion

            additionalItemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding().Path((IRadioGroupButtonViewModel m) => m.DependentItems));
            // When a button has no dependent items, the items control is collapsed so its 2-pixel
            // vertical margins take no space. For example, a Count of 0 gives Collapsed and a
            // Count of 3 gives Visible.
            additionalItemsControl.Bind(VisibilityProperty, new Binding().Path((IRadioGroupButtonViewModel m) => m.DependentItems.Count).Converter((int m) => m == 0 ? Visibility.Collapsed : Visibility.Visible));
          }
          #endregion
        }
        #endregion
      }
      return panel;
      #endregion
    }
  }
}
