/*
 * Attaches an action-group popup menu to a WPF FrameworkElement through the Define attached
 * property. An ActionManagerContextMenu holds the group id plus the action bar manager, threading
 * and lifetime it needs. The behavior keeps a per-element observable State property with the
 * current instance; each non-null value placed there is, once the element is loaded, passed to
 * AttachContextMenu. That call asks the action bar manager to attach the menu under a lifetime
 * built from both the element's loaded lifetime and the instance's own lifetime.
 */
using System;
using System.Windows;

using JetBrains.UI.ActionSystem.ActionManager.Avalon;
using JetBrains.ActionManagement;
using JetBrains.Util;
using JetBrains.DataFlow;
using JetBrains.ActionManagement.Impl;
using JetBrains.UI.Avalon;
using JetBrains.Annotations;
using JetBrains.Threading;

namespace JetBrains.UI.ActionSystem.ActionManager.Avalon {
  public class ActionManagerContextMenu {
    [NotNull] public readonly Lifetime Lifetime;
    [NotNull] public readonly IActionBarManager ActionBarManager;
    [NotNull] public readonly string ActionGroupId;
    [NotNull] public readonly IThreading Threading;

    public ActionManagerContextMenu([NotNull] Lifetime lifetime, [NotNull] IActionBarManager actionbarman, [NotNull] string sActionGroupId, [NotNull] IThreading threading) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (actionbarman == null) throw new ArgumentNullException("actionbarman");
      if (sActionGroupId == null) throw new ArgumentNullException("sActionGroupId");
      if (threading == null) throw new ArgumentNullException("threading");

      Lifetime = lifetime;
      ActionBarManager = actionbarman;
      ActionGroupId = sActionGroupId;
      Threading = threading;
    }

    internal void AttachContextMenu([NotNull] Lifetime lifetime, [NotNull] FrameworkElement element) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (element == null) throw new ArgumentNullException("element");

      // The lifetime given combines the caller's load lifetime with this instance's own, rather
      // than using either alone.
      ActionBarManager.AttachPopupMenuToAvalonElement(
        Lifetimes.CreateIntersection2(lifetime, Lifetime).Lifetime,
        element,
        ActionGroupId,
        Threading);
    }
  }

  public class ActionManagerContextMenuBehavior {
    public static readonly DependencyProperty DefineProperty = DependencyProperty.RegisterAttached("Define", typeof(ActionManagerContextMenu), typeof(ActionManagerContextMenuBehavior),
    new FrameworkPropertyMetadata(null, (o, args) => {
      try {
        var element = o as FrameworkElement;
        if (element == null) {
          var ex = new InvalidOperationException("This property can only be used on a FrameworkElement.");
          throw ex;
        }
        // State is created once per element on the first Define and then reused, so its
        // subscription is set up only once; later Define changes just replace the value it holds.
        var state = (IProperty<ActionManagerContextMenu>)element.GetValue(StateProperty);
        if (state == null) {
          // The state lives under the eternal lifetime, so it is not bound to the element's unload
          // or to any instance's lifetime.
          state = new Property<ActionManagerContextMenu>(EternalLifetime.Instance, "ActionManagerContextMenuBehavior/State");
          state.ForEachValue_NotNull(EternalLifetime.Instance, (lifeUidata, uidata) => element.WhenLoaded(lifeUidata, lifeLoaded => uidata.AttachContextMenu(lifeLoaded, element)));
          element.SetValue(StateProperty, state);
        }
        // A new value that is not an ActionManagerContextMenu, including null, is stored as null
        // and so attaches nothing.
        state.Value = args.NewValue as ActionManagerContextMenu;
      } catch (Exception e) {
        Logger.LogException(e);
      }
    }));

    public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached("State", typeof(IProperty<ActionManagerContextMenu>), typeof(ActionManagerContextMenuBehavior), new PropertyMetadata());

    public static void SetDefine(FrameworkElement element, ActionManagerContextMenu value) {
      element.SetValue(DefineProperty, value);
    }

    public static ActionManagerContextMenu GetDefine(FrameworkElement element) {
      return (ActionManagerContextMenu)element.GetValue(DefineProperty);
    }

  }
}
