using System;

namespace JetBrains.Annotations
{
  /// <summary>
  /// The marked property of an items control (see <see cref="XamlItemsControlAttribute"/>) holds a binding
  /// that is applied to each of its items.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class XamlItemBindingOfItemsControlAttribute : Attribute
  {
  }
}
