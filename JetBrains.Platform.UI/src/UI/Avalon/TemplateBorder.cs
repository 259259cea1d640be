using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon
{
  /// <summary>
  /// The root of a template built in code: when <see cref="ObjectGraphCreatorProperty"/> gets a creator (which a
  /// template factory sets on each instance), the border calls it and shows what it builds, so every template
  /// instance has content of its own.
  /// </summary>
  public class TemplateBorder : Border
  {
    [PublicAPI]
    public static readonly DependencyProperty ObjectGraphCreatorProperty =
      DependencyProperty.Register("ObjectGraphCreator", typeof (Func<UIElement>), typeof (TemplateBorder),
      new PropertyMetadata(null,
      (o, args) =>
      {
        var border = (TemplateBorder) o;
        var funcObjectGraphCreator = (Func<UIElement>) args.NewValue;
        border.Child = funcObjectGraphCreator != null ? funcObjectGraphCreator() : null;
      }));

    [CanBeNull]
    public Func<UIElement> ObjectGraphCreator
    {
      get { return (Func<UIElement>) GetValue(ObjectGraphCreatorProperty); }
      set { SetValue(ObjectGraphCreatorProperty, value); }
    }
  }
}
