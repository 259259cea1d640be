/*
 * Base model of a status bar entry: lifetime-bound properties and signals for clicks, context
 * menu, cursor, hot state and margin, plus an optional tooltip provider. A subclass supplies its
 * content through WindowlessControl; for example, StatusBarProgressIndicator sets it to itself
 * when visible and to null when hidden. ContextMenuEventArgs carries a callback from whoever
 * raises the signal, so a subscriber can ask for the menu and adjust it before it is shown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Tooltips;
using JetBrains.Util;

namespace JetBrains.UI.StatusBar
{
  /// <summary>
  /// An indicator is a small, usually clickable, UI element that provides status information about the
  /// application.
  /// </summary>
  public class JetStatusBarIndicator
  {
    /// <summary>
    /// Uses the eternal lifetime, so these properties and signals are never disposed.
    /// </summary>
    public JetStatusBarIndicator()
      : this (EternalLifetime.Instance)
    {
    }

    public JetStatusBarIndicator([NotNull] Lifetime lifetime)
    {
      myWindowlessControl = new Property<IWindowlessControl>(lifetime, "WindowlessControl", null);
      // Padding order is left, top, right, bottom: 3 px above and 1 px on the other sides.
      myMargin = new Property<Padding>(lifetime, "Margin", new Padding(1, 3, 1, 1));
      myIsHot = new Property<bool>(lifetime, "IsHot", false);
      
      myDoubleClick = new Signal<MouseEventArgs>(lifetime, "DoubleClick");
      myCursor = new Property<Cursor>(lifetime, "Cursor", Cursors.Default);

      myContextMenu = new Signal<ContextMenuEventArgs>(lifetime, "ContextMenu");
      myClick = new Signal<MouseEventArgs>(lifetime, "Click");
    }

    [NotNull]
    public ISignal<MouseEventArgs> Click
    {
      get { return myClick; }
    }

    [NotNull]
    public ISignal<ContextMenuEventArgs> ContextMenu
    {
      get { return myContextMenu; }
    }

    [NotNull]
    public IProperty<Cursor> Cursor
    {
      get { return myCursor; }
    }

    [NotNull]
    public ISignal<MouseEventArgs> DoubleClick
    {
      get { return myDoubleClick; }
    }

    [NotNull]
    public IProperty<bool> IsHot
    {
      get { return myIsHot; }
    }

    public IProperty<Padding> Margin
    {
      get { return myMargin; }
    }

    [CanBeNull]
    public ITooltipProvider TooltipProvider { get; set; }

    [NotNull]
    public IProperty<IWindowlessControl> WindowlessControl
    {
      get { return myWindowlessControl; }
    }

    #region Fields and constants

    [NotNull] private readonly Signal<MouseEventArgs> myClick;
    [NotNull] private readonly ISignal<ContextMenuEventArgs> myContextMenu;
    [NotNull] private readonly Property<Cursor> myCursor;
    [NotNull] private readonly Signal<MouseEventArgs> myDoubleClick;
    [NotNull] private readonly Property<bool> myIsHot;
    [NotNull] private readonly IProperty<Padding> myMargin;
    [NotNull] private readonly Property<IWindowlessControl> myWindowlessControl;

    #endregion
    #region ContextMenuEventArgs

    public class ContextMenuEventArgs : EventArgs
    {
      /// <summary>
      /// FShowMenu does the actual showing and comes from the code raising the event; null is
      /// rejected.
      /// </summary>
      public ContextMenuEventArgs([NotNull] Action<Action<Lifetime, JetPopupMenu>> FShowMenu)
      {
        if (FShowMenu == null)
          throw new ArgumentNullException("FShowMenu");

        this.myFShowMenu = FShowMenu;
      }

      /// <summary>
      /// Hands FBeforeShow to that callback, which decides when to call it with a lifetime and the
      /// menu.
      /// </summary>
      public void ShowMenu(Action<Lifetime, JetPopupMenu> FBeforeShow)
      {
        myFShowMenu(FBeforeShow);
      }

      private readonly Action<Action<Lifetime, JetPopupMenu>> myFShowMenu;
    }

    #endregion
  }
}
