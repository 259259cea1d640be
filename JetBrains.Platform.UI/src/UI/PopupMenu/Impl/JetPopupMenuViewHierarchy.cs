/*
 * Keeps a stack of nested popup menu views, with the root first, and pairs each view with the
 * lifetime definition that controls it. The constructor wires events on that list. Removing an
 * entry terminates its definition, emptying the list terminates the root's definition, and each
 * added view takes focus. AddChildMenu pushes a submenu owned by the current top view. CloseAll
 * clears the list, which in turn ends every menu's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.UI.PopupMenu.Impl
{
  public class JetPopupMenuViewHierarchy
  {
    /// <summary>
    /// The root is at index 0 and the most recently opened submenu is last; AddChildMenu and the
    /// focus handlers rely on this order.
    /// </summary>
    private readonly ListEvents<JetTuple<LifetimeDefinition, JetPopupMenuView>> myViews;

    public unsafe JetPopupMenuViewHierarchy([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] JetPopupMenuView menuviewRoot)
    {
      if (lifetimeDefinition == null) throw new ArgumentNullException("lifetimeDefinition");
      if (menuviewRoot == null) throw new ArgumentNullException("menuviewRoot");

      lifetimeDefinition.AssertIsAlive();
      var lifetime = lifetimeDefinition.Lifetime;
      myViews = new ListEvents<JetTuple<LifetimeDefinition, JetPopupMenuView>>

        (lifetime,
        "MenusInHierarchy",
        new List<JetTuple<LifetimeDefinition, JetPopupMenuView>>() {JetTuple.Of(lifetimeDefinition, menuviewRoot)},
        false);
      // The list starts out holding the root, so a change in its emptiness means it has just
      // emptied; the root definition then ends, and the list's own lifetime ends with it.
      myViews.CreateIsEmpty(lifetime).Change.Advise_RaisingFront(lifetime, () => lifetimeDefinition.Terminate());

      myViews.ForEachItem(lifetime, delegate(Lifetime lifeMenuInList, JetTuple<LifetimeDefinition, JetPopupMenuView> menu)
      {
        // An entry's in-list lifetime ends when the entry is removed or when the list's lifetime
        // ends, and its definition is terminated then, so taking a menu out of the list closes it.
        lifeMenuInList.AddAction(() => menu.A.Terminate());
      });

      // Only pushes on top are allowed; an insert anywhere else throws from inside the add.
      myViews.AddRemove.Advise_Add(lifetime, delegate(AddRemoveIndexEventArgs<JetTuple<LifetimeDefinition, JetPopupMenuView>> args)
      {
        if (args.Index != args.Collection.Count - 1)
          throw new InvalidOperationException("Expecting adds only to the end (top of hierarchy).");
      });

      myViews.AddRemove.Advise_Add(lifetime, delegate(AddRemoveIndexEventArgs<JetTuple<LifetimeDefinition, JetPopupMenuView>> args)
      {
        var focusedHandle = User32Dll.GetFocus();
        // Focus moves to the newly added view unless the focused window is already a child of it,
        // so a focused control inside the menu keeps focus.
        if (focusedHandle == null || !User32Dll.IsChild((void*)args.Value.B.Handle, focusedHandle).ToBool())
          args.Value.B.Focus();
      });

      myViews.ForEachItem(lifetime, delegate(Lifetime lifeMenuInList, JetTuple<LifetimeDefinition, JetPopupMenuView> menu)
      {
        // When the selection changes in a menu below the top, focus goes back to that menu unless
        // it already holds focus.
        menu.B.Document.SelectedItem.Change.Advise(lifeMenuInList, delegate(PropertyChangedEventArgs<JetPopupMenuItem> args)
        {
          if (CollectionUtil.IsEmpty(myViews)) return;
          if (menu.B.IsDisposed) return;
          // The top menu is skipped here, because its focus is handled when it is added; the cast
          // makes this a reference comparison.
          if ((object)menu == myViews.Last()) return;
          if (User32Dll.IsChild((void*)menu.B.Handle, User32Dll.GetFocus()).ToBool()) return;
          menu.B.Focus();
        });
      });
    }

    public void AddChildMenu([NotNull] LifetimeDefinition defMenu, [NotNull] JetPopupMenuView menuview)
    {
      if (defMenu == null) throw new ArgumentNullException("defMenu");
      if (menuview == null) throw new ArgumentNullException("menuview");

      defMenu.AssertIsAlive();
      // The new view is owned by the current top view; Last() needs the list to be non-empty.
      menuview.SetOwnerReliable(myViews.Last().B);
      // Because the entry uses defMenu's lifetime, the entry is removed when defMenu is
      // terminated.
      myViews.Add(defMenu.Lifetime, JetTuple.Of(defMenu, menuview), null);
    }

    public void CloseAll()
    {
      myViews.Clear();
    }
  }
}
