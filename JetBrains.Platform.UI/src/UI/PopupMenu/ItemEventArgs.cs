using System;
using JetBrains.Annotations;

namespace JetBrains.UI.PopupMenu
{
  /// <summary>
  /// Base for popup menu item events. It pairs the affected menu with the key the item was created
  /// with.
  /// </summary>
  public class ItemEventArgs : EventArgs
  {
    protected readonly object myKey;
    protected readonly JetPopupMenu myMenu;

    public ItemEventArgs([NotNull] JetPopupMenu menu, object key)
    {
      // A null menu throws here, so Menu never returns null. The key itself may be null.
      if (menu == null)
        throw new ArgumentNullException("menu");

      myMenu = menu;
      myKey = key;
    }


    /// <summary>
    /// Returns the key representing descriptor, which this items is created with.
    /// </summary>
    public object Key
    {
      get { return myKey; }
    }


    /// <summary>
    /// Returns the affected popup menu.
    /// </summary>
    public JetPopupMenu Menu
    {
      get { return myMenu; }
    }
  }
}
