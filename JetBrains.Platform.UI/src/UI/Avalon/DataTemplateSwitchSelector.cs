/*
 * Picks a DataTemplate by the runtime type of an item, first by exact type and otherwise by any
 * registered base type or interface. It implements IEnumerable so that collection-initializer
 * syntax can call Add(type, template).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon
{
  public class DataTemplateSwitchSelector : DataTemplateSelector, IEnumerable<KeyValuePair<Type, DataTemplate>>
  {
    /// <summary>
    /// Keys are registration types and each key maps to one template.
    /// </summary>
    private readonly Dictionary<Type, DataTemplate> _map = new Dictionary<Type, DataTemplate>();

    public void Add<TType>([NotNull] DataTemplate template)
    {
      if (template == null)
        throw new ArgumentNullException("template");

      Add(typeof(TType), template);
    }

    public void Add([NotNull] Type type, [NotNull] DataTemplate template)
    {
      if (type == null)
        throw new ArgumentNullException("type");

      if (template == null)
        throw new ArgumentNullException("template");

      // Dictionary.Add throws on a duplicate key, so each type can be registered only once.
      _map.Add(type, template);
    }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      // A null item gets a null template, which leaves the choice to WPF's default selection.
      if (item == null)
        return null;

      DataTemplate result;
      if (_map.TryGetValue(item.GetType(), out result))
        return result;

      // Without an exact match, the first entry the item is an instance of wins. For example, with
      // only Base registered, a Derived item gets Base's template. If several registered base
      // types match, the dictionary's enumeration order decides.
      return _map
        .Where(pair => pair.Key.IsInstanceOfType(item))
        .Select(pair => pair.Value)
        .FirstOrDefault();
    }


    #region Implementation of IEnumerable
    public IEnumerator<KeyValuePair<Type, DataTemplate>> GetEnumerator()
    {
      return _map.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
    #endregion
  }
}
