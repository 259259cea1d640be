using System;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Extensions.Commands;

namespace JetBrains.UI.Extensions
{
  /// <summary>
  /// Main entry (probably the only one) to <see cref="DataTemplateSelector"/> for common usage.
  /// </summary>
  public class DataTemplateSelectorDelegate : DataTemplateSelector
  {
    /// <summary>
    /// Called each time a template is chosen; returning null lets WPF use its default template
    /// lookup.
    /// </summary>
    private readonly Func<object, DependencyObject, DataTemplate> myFSelect;

    /// <summary>
    /// Initializes <see cref="DataTemplateSelectorDelegate"/> with a delegate to be used by later <see cref="SelectTemplate"/> call.
    /// </summary>
    public DataTemplateSelectorDelegate([NotNull] Func<object, DependencyObject, DataTemplate> FSelect)
    {
      if (FSelect == null) throw new ArgumentNullException("FSelect");

      myFSelect = FSelect;
    }

    /// <summary>
    /// Returns <see cref="DataTemplate"/> which should be used for data template, by the <paramref name="item"/> and its <paramref name="container"/>.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      // The item and container are passed to the delegate unchanged.
      return myFSelect(item, container);
    }
  }
}
