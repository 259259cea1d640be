using System;

namespace JetBrains.Annotations
{
  /// <summary>
  /// The marked class is an items control for XAML: its items are bound from markup.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class XamlItemsControlAttribute : Attribute
  {
  }
}
