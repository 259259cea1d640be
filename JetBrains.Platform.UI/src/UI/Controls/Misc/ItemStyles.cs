/*
 * Attached properties that let styles tell the first and last child of a panel apart. Setting
 * EnableItemStyles on an ItemsPresenter or a Panel hooks its Loaded event. On load, the panel's
 * first child gets IsFirst and its last child gets IsLast. Both flags default to false and
 * inherit, so the descendants of a marked child read the same value.
 */
namespace JetBrains.UI.Controls.Misc
{
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;

  using JetBrains.Annotations;
  using JetBrains.Util;

  public static class ItemStyles
  {
    public static readonly DependencyProperty IsFirstProperty =
      DependencyProperty.RegisterAttached("IsFirst", TypeOf.Boolean,
      typeof(ItemStyles), new FrameworkPropertyMetadata(false,
      FrameworkPropertyMetadataOptions.Inherits, (d, e) => { }));

    public static void SetIsFirst(UIElement element, bool value)
    {
      element.SetValue(IsFirstProperty, value);
    }

    public static bool GetIsFirst(UIElement element)
    {
      return (bool)element.GetValue(IsFirstProperty);
    }

    public static readonly DependencyProperty IsLastProperty =
      DependencyProperty.RegisterAttached("IsLast", TypeOf.Boolean,
      typeof(ItemStyles), new FrameworkPropertyMetadata(false,
      FrameworkPropertyMetadataOptions.Inherits, (d, e) => { }));

    public static void SetIsLast(UIElement element, bool value)
    {
      element.SetValue(IsLastProperty, value);
    }

    public static bool GetIsLast(UIElement element)
    {
      return (bool)element.GetValue(IsLastProperty);
    }


    private static void MarkPanelChildren([CanBeNull] Panel panel)
    {
      if (panel == null)
        return;

      // An empty panel gets no marks.
      if (panel.Children.Count <= 0)
        return;

      // With a single child, that child gets both flags. The flags are only ever set to true here,
      // once per Loaded.
      UIElement last = panel.Children[panel.Children.Count - 1];
      UIElement first = panel.Children[0];

      SetIsFirst(first, true);
      SetIsLast(last, true);
    }


    public static readonly DependencyProperty EnableItemStylesProperty =
      DependencyProperty.RegisterAttached
      ("EnableItemStyles", TypeOf.Boolean, typeof(ItemStyles),
       new PropertyMetadata(false, OnEnableItemStylesPropertyChanged));

    private static void OnEnableItemStylesPropertyChanged
      (DependencyObject dependencyObject,
       DependencyPropertyChangedEventArgs args)
    {
      // An ItemsPresenter is checked first; its panel is taken as its first visual child, which
      // exists only once it has loaded.
      ItemsPresenter presenter = dependencyObject as ItemsPresenter;
      if (presenter != null)
      {
        presenter.Loaded += delegate
        {
          MarkPanelChildren(VisualTreeHelper.GetChild(presenter, 0) as Panel);
        };
        return;
      }

      Panel panel = dependencyObject as Panel;
      if (panel != null)
      {
        // A plain Panel is marked directly when it loads.
        panel.Loaded += delegate { MarkPanelChildren(panel); };
      }
    }

    public static void SetEnableItemStyles(UIElement element, bool value)
    {
      element.SetValue(EnableItemStylesProperty, value);
    }

    public static bool GetEnableItemStyles(UIElement element)
    {
      return (bool) element.GetValue(EnableItemStylesProperty);
    }
  }
}
