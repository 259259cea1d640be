/*
 * Routed event data for TreeListView.ItemActivatedEvent, carrying the activated item's source
 * object and the modifier keys held when it was activated.
 */
using System.Windows;
using System.Windows.Input;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView
{
  public class ItemActivatedArgs : RoutedEventArgs
  {
    public ItemActivatedArgs(object sourceObject, ModifierKeys modifierKeys) : base(TreeListView.ItemActivatedEvent)
    {
      ModifierKeys = modifierKeys;
      SourceObject = sourceObject;
    }

    public object SourceObject { get; private set; }
    public ModifierKeys ModifierKeys { get; private set; }
  }
}
