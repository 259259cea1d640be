/*
 * A WPF toggle button that opens one of two kinds of drop-down menu. A plain ContextMenu has its
 * IsOpen bound to the button's IsChecked and unchecks the button when it closes. An action-manager
 * menu is shown through its action bar manager just below the button. With no explicit style, the
 * button falls back to the ToggleButton style resource.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionManager.Avalon;

namespace JetBrains.UI.Controls
{
  public class DropDownButton : ToggleButton
  {
    // ReSharper disable InconsistentNaming
    public static readonly DependencyProperty DropDownMenuProperty =
      DependencyProperty.Register(
        "DropDownMenu",
        typeof (ContextMenu),
        typeof (DropDownButton),
        new UIPropertyMetadata(OnMenuChanged));

    public static readonly DependencyProperty ActionManagerDropDownMenuProperty =
      DependencyProperty.Register(
        "ActionManagerDropDownMenu",
        typeof (ActionManagerContextMenu),
        typeof (DropDownButton),
        new PropertyMetadata(null));

    // ReSharper restore InconsistentNaming
    public ContextMenu DropDownMenu
    {
      get { return (ContextMenu) GetValue(DropDownMenuProperty); }
      set { SetValue(DropDownMenuProperty, value); }
    }

    public ActionManagerContextMenu ActionManagerDropDownMenu
    {
      get { return (ActionManagerContextMenu) GetValue(ActionManagerDropDownMenuProperty); }
      set { SetValue(ActionManagerDropDownMenuProperty, value); }
    }

    static DropDownButton()
    {
      Type type = typeof (DropDownButton);
      DefaultStyleKeyProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(type));
      // Coercion turns a null style into the ToggleButton style found from the element, so the
      // button still gets a visual style when nothing else supplies one.
      StyleProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(null, OnCoerceStyle));
    }

    public DropDownButton()
    {
      // Press mode toggles IsChecked on mouse down, so the menu opens as the button is pressed
      // rather than released.
      ClickMode = ClickMode.Press;
    }

    private static object OnCoerceStyle(DependencyObject d, object basevalue)
    {
      if (basevalue == null)
        basevalue = (((FrameworkElement) d).TryFindResource(typeof (ToggleButton)));
      return basevalue;
    }

    protected override void OnClick()
    {
      base.OnClick();

      // The one-way binding is reapplied on every click: checking the button opens the menu and
      // unchecking closes it. A close caused by the menu itself reaches IsChecked only through
      // DropDownMenuOnClosed.
      if (DropDownMenu != null)
        DropDownMenu.SetBinding(ContextMenu.IsOpenProperty,
          new Binding("IsChecked") { Source = this, Mode = BindingMode.OneWay });

      ActionManagerContextMenu actmenu = ActionManagerDropDownMenu;
      // The popup is shown through the menu's own threading and tied to the menu's lifetime. It is
      // placed at (0, ActualHeight) relative to the button, which is its bottom-left corner.
      if (actmenu != null)
        IThreadingEx.ExecuteOrQueue(actmenu.Threading, actmenu.Lifetime, "ShowPopupMenu",
          () => actmenu.ActionBarManager.ShowPopupMenuInAvalonElement(
                  this, actmenu.ActionGroupId, new Point(0, ActualHeight)));
    }

    /// <summary>
    /// The Closed handler moves from the old menu to the new one, so only the current menu can
    /// uncheck the button. The new menu is anchored below the button and shares its DataContext,
    /// because a ContextMenu is not part of the button's visual tree.
    /// </summary>
    private static void OnMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var dropDownButton = d as DropDownButton;
      if (dropDownButton != null)
      {
        var oldMenu = e.OldValue as ContextMenu;
        var newMenu = e.NewValue as ContextMenu;
        if (oldMenu != null)
        {
          oldMenu.Closed -= dropDownButton.DropDownMenuOnClosed;
        }
        if (newMenu != null)
        {
          newMenu.PlacementTarget = dropDownButton;
          newMenu.Placement = PlacementMode.Bottom;
          newMenu.Closed += dropDownButton.DropDownMenuOnClosed;
          newMenu.SetBinding(DataContextProperty, new Binding("DataContext") { Source = dropDownButton });
        }
      }
    }

    private void DropDownMenuOnClosed(object sender, RoutedEventArgs routedEventArgs)
    {
      IsChecked = false;
    }
  }
}
