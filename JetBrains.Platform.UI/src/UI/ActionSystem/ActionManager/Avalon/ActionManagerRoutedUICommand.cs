/*
 * Wraps an executable action as a WPF RoutedUICommand whose single CommandBinding forwards
 * availability checks and execution to the action manager. Create takes the command text from the
 * action's presentation, falling back to its id, and the input gestures from the shortcut manager.
 * Both handlers check the lifetime first, so once it ends the command reports it cannot execute
 * and ignores execution.
 */
using System;
using System.Windows;
using System.Windows.Input;

using JetBrains.ActionManagement;
using JetBrains.UI.ActionSystem.ActionManager;
using JetBrains.Util;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Annotations;

namespace JetBrains.UI.ActionSystem.ActionManager.Avalon {
  public class ActionManagerRoutedUICommand : RoutedUICommand
  {
    [NotNull] public readonly IExecutableAction Action;
    [NotNull] public readonly CommandBinding CommandBinding;

    private ActionManagerRoutedUICommand([NotNull] Lifetime lifetime, [NotNull] IExecutableAction action, [NotNull] string text, [NotNull] string name, [NotNull] Type ownerType, [NotNull] InputGestureCollection inputGestures, [NotNull] IActionManager actionManager, [NotNull] IThreading threading) : base(text, name, ownerType, inputGestures) {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (action == null)throw new ArgumentNullException("action");
      if (actionManager == null)throw new ArgumentNullException("actionManager");
      if (threading == null) throw new ArgumentNullException("threading");
      lifetime.AssertIsAlive();

      Action = action;

      CommandBinding = new CommandBinding(this);
      CommandBinding.CanExecute += delegate(object sender, CanExecuteRoutedEventArgs args) {
        // Handled stays false unless the guarded update actually runs; if it does not, CanExecute
        // keeps its default and the event can route further.
        args.Handled = false;
        if (lifetime.IsTerminated) {
          args.CanExecute = false;
          return;
        }
        threading.ReentrancyGuard.TryExecute("CommandBinding.CanExecute", () => {
          args.CanExecute = actionManager.UpdateAction(action, null);
          args.Handled = true;
        });
      };

      CommandBinding.Executed += delegate(object sender, ExecutedRoutedEventArgs args) {
        args.Handled = false;
        if (lifetime.IsTerminated) return;
        // Handled is set before the action runs because execution may be queued and take place
        // after the event returns.
        args.Handled = true;
        threading.ExecuteOrQueue(lifetime, "CommandBinding.Executed", () => {
          actionManager.ExecuteActionIfAvailable(action, null);
        });
      };
    }

    [NotNull]
    public static ActionManagerRoutedUICommand Create([NotNull] Lifetime lifetime, [NotNull] IExecutableAction action, [NotNull] IShortcutManager shortcutman, [NotNull] IActionManager actionManager, [NotNull] IThreading threading) {
      if (action == null)
        throw new ArgumentNullException("action");
      if (shortcutman == null)
        throw new ArgumentNullException("shortcutman");
      // With presentation text null and id "X", for example, both the command's text and its name
      // become "X".
      return new ActionManagerRoutedUICommand(lifetime, action, action.Presentation.Text ?? action.Id, action.Id, typeof (ActionManagerRoutedUICommand), shortcutman.GetInputGestures(action), actionManager, threading);
    }
  }
}
