/*
 * Event data for a popup menu item that expanded into a submenu: besides the menu and key passed
 * to ItemEventArgs, it exposes the submenu and the Lifetime bounding it.
 */
using System;
using System.Threading;
using System.Timers;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Options.Helpers;
using JetBrains.Util;
using Timer = System.Timers.Timer;

namespace JetBrains.UI.PopupMenu
{
  public class ItemExpandedEventArgs : ItemEventArgs
  {
    [NotNull] public readonly Lifetime SubmenuLifetime;
    [NotNull] public readonly JetPopupMenu Submenu;

    public ItemExpandedEventArgs(Lifetime lifetimeSubmenu, [NotNull] JetPopupMenu menu, object key, [NotNull] JetPopupMenu submenu)
      : base(menu, key)
    {
      if (menu == null)
        throw new ArgumentNullException("menu");

      // A null menu or submenu throws; the submenu lifetime is stored as given.
      if (submenu == null)
        throw new ArgumentNullException("submenu");

      SubmenuLifetime = lifetimeSubmenu;
      Submenu = submenu;
    }
  }
}
