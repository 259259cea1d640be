/*
 * Defines a WPF attached property, Define. Its change callback merges the given platform resource
 * dictionary into the target element's own resources, so XAML can bring in shared resources by
 * setting one property.
 */
using System;
using System.Windows;
using JetBrains.Util;

namespace JetBrains.UI.Wpf
{
  public static class PlatformResourcesBehavior
  {
    public static readonly DependencyProperty DefineProperty = DependencyProperty.RegisterAttached("Define",
        typeof(IPlatformResourceDictionary), typeof(PlatformResourcesBehavior), new FrameworkPropertyMetadata(null,
          (o, args) =>
            {
              // Any exception here is logged and swallowed rather than raised from the property
              // system, including the one thrown for a target that is not a FrameworkElement.
              try
              {
                var fe = o as FrameworkElement;
                if (fe == null)
                  throw new InvalidOperationException("This property can only be set on framework elements.");

                var newValue = (IPlatformResourceDictionary) args.NewValue;
                ResourceDictionary resourceDictionary = newValue.PlatformResources;

                // The Contains check stops the same dictionary from being merged twice when the
                // value is set again; the callback only ever adds.
                if (!fe.Resources.MergedDictionaries.Contains(resourceDictionary))
                  fe.Resources.MergedDictionaries.Add(resourceDictionary);
              }
              catch (Exception e)
              {
                Logger.LogException(e);
              }
            }));

    public static void SetDefine(UIElement element, IPlatformResourceDictionary value)
    {
      element.SetValue(DefineProperty, value);
    }

    public static IPlatformResourceDictionary GetDefine(UIElement element)
    {
      return (IPlatformResourceDictionary) element.GetValue(DefineProperty);
    }
  }
}
