/*
 * Shares one WPF routed command per executable action across every UI element attached to an
 * instance, keeping those elements' CommandBindings in step. GetCommand creates a command on first
 * request and stores it in an observable map; the map's add and remove events push the command's
 * binding into, or out of, all registered elements. Elements join through the Define attached
 * property, whose change handler unregisters them from the old instance and registers them with
 * the new one; on joining they receive the bindings of all commands made so far. The extension
 * methods first resolve the action by id or by handler type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

using JetBrains.ActionManagement;
using JetBrains.ActionManagement.Impl;
using JetBrains.Util;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.UI.ActionSystem.ActionManager;

namespace JetBrains.UI.ActionSystem.ActionManager.Avalon {
  public class ActionManagerCommandBindings {
    private readonly Lifetime myLifetime;
    public readonly IShortcutManager ShortcutManager;
    public readonly IActionManager ActionManager;
    public readonly IThreading Threading;
    private readonly WeakCollection<UIElement> myAttachedViews;

    private readonly IDictionaryEvents<IExecutableAction, ActionManagerRoutedUICommand> myMapActionToCommand;

    public ActionManagerCommandBindings([NotNull] Lifetime lifetime, [NotNull] IShortcutManager shortcutManager, [NotNull] IActionManager actionManager, [NotNull] IThreading threading) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (shortcutManager == null) throw new ArgumentNullException("shortcutManager");
      if (actionManager == null) throw new ArgumentNullException("actionManager");
      if (threading == null) throw new ArgumentNullException("threading");

      myLifetime = lifetime;
      ShortcutManager = shortcutManager;
      ActionManager = actionManager;
      Threading = threading;
      myAttachedViews = new WeakCollection<UIElement>();
      // The view list is disposed together with this object's lifetime.
      lifetime.AddDispose(myAttachedViews);

      myMapActionToCommand = new DictionaryEvents<IExecutableAction, ActionManagerRoutedUICommand>(lifetime, "MapActionToCommand").EnsureThisThread();

      // A command added to the map has its binding added to every view registered so far; views
      // that register later get it from RegisterView instead.
      myMapActionToCommand.AddRemove.Advise_Add(lifetime, delegate(AddRemoveEventArgs<KeyValuePair<IExecutableAction, ActionManagerRoutedUICommand>> args) {
        myAttachedViews.ForEach(view => view.CommandBindings.Add(args.Value.Value.CommandBinding));
      });
      // Removing a command from the map takes its binding back out of every attached view.
      myMapActionToCommand.AddRemove.Advise_Remove(lifetime, delegate(AddRemoveEventArgs<KeyValuePair<IExecutableAction, ActionManagerRoutedUICommand>> args) {
        myAttachedViews.ForEach(view => view.CommandBindings.Remove(args.Value.Value.CommandBinding));
      });
    }

    [NotNull]
    public ActionManagerRoutedUICommand GetCommand([NotNull] IExecutableAction action) {
      if (action == null) throw new ArgumentNullException("action");

      // A later call for the same action returns the stored command, so all views share one
      // binding per action; each command is created under this object's lifetime.
      return myMapActionToCommand.GetOrCreateValue(action, () => ActionManagerRoutedUICommand.Create(myLifetime, action, ShortcutManager, ActionManager, Threading));
    }

    internal void RegisterView([NotNull] UIElement element) {
      if (element == null) throw new ArgumentNullException("element");
      // The view is recorded before the existing bindings are copied in, so a command created
      // afterwards reaches it through the add handler rather than here.
      myAttachedViews.Add(element);
      myMapActionToCommand.Values.ForEach(cmd => element.CommandBindings.Add(cmd.CommandBinding));
    }

    internal void UnregisterView([NotNull] UIElement element) {
      if (element == null) throw new ArgumentNullException("element");
      myAttachedViews.Remove(element);
      // Only the bindings of this object's commands are removed; other bindings the element has
      // are left in place.
      myMapActionToCommand.Values.ForEach(cmd => element.CommandBindings.Remove(cmd.CommandBinding));
    }
  }

  public class ActionManagerCommandBindingsBehavior {
    /// <summary>
    /// Setting Define moves the element from the old bindings object to the new one, and setting
    /// null only detaches it. Errors, including use on something that is not a UIElement, are
    /// logged instead of being thrown out of the property system.
    /// </summary>
    public static readonly DependencyProperty DefineProperty =
      DependencyProperty.RegisterAttached("Define", typeof(ActionManagerCommandBindings), typeof(ActionManagerCommandBindingsBehavior), new FrameworkPropertyMetadata(null, (o, args) => {
        try {
          var element = o as UIElement;
          if (element == null) {
            var ex = new InvalidOperationException("This property can only be used on UI elements.");
            throw ex;
          }
          var oldValue = args.OldValue as ActionManagerCommandBindings;
          var newValue = args.NewValue as ActionManagerCommandBindings;

          if (oldValue != null) oldValue.UnregisterView(element);
          if (newValue != null) newValue.RegisterView(element);
        } catch (Exception e) {
          Logger.LogException(e);
        }
      }));

    public static void SetDefine(UIElement element, ActionManagerCommandBindings value) {
      element.SetValue(DefineProperty, value);
    }

    public static ActionManagerCommandBindings GetDefine(UIElement element) {
      return (ActionManagerCommandBindings)element.GetValue(DefineProperty);
    }
  }

  public static class ActionManagerCommandBindingsEx {

    [NotNull]
    public static ActionManagerRoutedUICommand GetCommand([NotNull] this ActionManagerCommandBindings thіs, [NotNull] string sActionId) {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (sActionId == null) throw new ArgumentNullException("sActionId");
      // Resolves the id through the action manager, then goes through the shared per-action map
      // like any other request.
      return thіs.GetCommand(thіs.ActionManager.GetExecutableAction(sActionId));
    }

    [NotNull]
    public static ActionManagerRoutedUICommand GetCommand<THandlerType>([NotNull] this ActionManagerCommandBindings thіs) {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // A handler type whose action is not executable makes the cast yield null, and the method
      // throws rather than return a command.
      var exeaction = ActionInfo.GetActionFromActionHandler(typeof(THandlerType), thіs.ActionManager) as IExecutableAction;
      if (exeaction == null) throw new InvalidOperationException(string.Format("The action handler type is defining an updateable action, while for this method we need an executable action."));
      return thіs.GetCommand(exeaction);
    }
  }
}
