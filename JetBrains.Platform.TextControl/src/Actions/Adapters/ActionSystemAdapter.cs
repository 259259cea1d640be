/*
 * Registers each public TextControlActions method that carries ActionAttribute as an action, and
 * attaches a handler that invokes the method on a text control. A method marked with
 * CaretAttribute also gets a second action whose id ends in ".Selection"; its handler runs the
 * method with ShiftMode on. When registerShortcuts is true, each ShortcutAttribute key is bound in
 * both the Idea and VS schemes in text editor scope. The main action gets the plain key and the
 * selection action gets the key plus Shift.
 */
using System;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.CommandProcessing;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.ActionManagement;

namespace JetBrains.TextControl.Actions.Adapters
{
  public static class ActionSystemAdapter
  {
    /// <summary>
    /// Creates an action for an id. The first Init overload passes the private AddAction, and the
    /// second lets a caller supply its own factory.
    /// </summary>
    public delegate IExecutableAction DoAddAction([NotNull] string actionId,
      [NotNull] IActionManager actionManager);

    public static void Init(bool registerShortcuts, [NotNull] IActionManager actionManager,
      [NotNull] IShortcutManager shortcutManager, [NotNull] ICommandProcessor commandProcessor)
    {
      Init(registerShortcuts, AddAction, actionManager, shortcutManager, commandProcessor);
    }

    public static void Init(bool registerShortcuts, [NotNull] DoAddAction addAction, [NotNull] IActionManager actionManager,
      [NotNull] IShortcutManager shortcutManager, [NotNull] ICommandProcessor commandProcessor)
    {
      Type type = typeof (TextControlActions);

      // GetMethods returns only public methods, so ActionAttribute on a non-public method is
      // ignored.
      MethodInfo[] methodInfos = type.GetMethods();
      foreach (MethodInfo method in methodInfos)
      {
        object[] actionAttributes = method.GetCustomAttributes(typeof (ActionAttribute), true);
        if (actionAttributes.Length > 0)
        {
          ActionAttribute attribute = ((ActionAttribute) actionAttributes[0]);
          string actionId = attribute.Name;

          // Same rule as GetActionId. For example, an unnamed attribute on a method MoveDown gives
          // "TextControl.MoveDown".
          string commandName = actionId ?? "TextControl." + method.Name;

          IExecutableAction action = addAction(commandName, actionManager);

          bool isEditing = method.IsDefined(typeof (EditingAttribute), true);
          action.AddHandler(EternalLifetime.Instance, new TextControlActionHandler(method, commandName, isEditing, commandProcessor));

          var shortcutAttributes = method.GetCustomAttributes(typeof (ShortcutAttribute), true);
          if (registerShortcuts)
          {
            foreach (ShortcutAttribute shortcutAttribute in shortcutAttributes)
            {
              shortcutManager.AddShortcut(ShortcutScheme.Idea, action, ShortcutScope.TextEditor, new SingleShortcut(new KeyboardShortcut(shortcutAttribute.Key)));
              shortcutManager.AddShortcut(ShortcutScheme.VS, action, ShortcutScope.TextEditor, new SingleShortcut(new KeyboardShortcut(shortcutAttribute.Key)));
            }
          }

          if (method.IsDefined(typeof (CaretAttribute), true))
          {
            // For example, "TextControl.MoveDown" becomes "TextControl.MoveDown.Selection", the
            // same id that StandaloneTextControlWin32Adapter uses for its ShiftInvocator.
            string name = commandName + ".Selection";
            IExecutableAction selectionAction = addAction(name, actionManager);
            selectionAction.AddHandler(EternalLifetime.Instance, new TextControlShiftActionHandler(method, name, isEditing, commandProcessor));
            if (registerShortcuts)
            {
              foreach (ShortcutAttribute shortcutAttribute in shortcutAttributes)
              {
                // Shift is OR-ed into the key flags, so a Down shortcut becomes Shift+Down for the
                // selection action.
                shortcutManager.AddShortcut(ShortcutScheme.Idea, selectionAction, ShortcutScope.TextEditor,
                  new SingleShortcut(new KeyboardShortcut(shortcutAttribute.Key | System.Windows.Forms.Keys.Shift)));
                shortcutManager.AddShortcut(ShortcutScheme.VS, selectionAction, ShortcutScope.TextEditor,
                  new SingleShortcut(new KeyboardShortcut(shortcutAttribute.Key | System.Windows.Forms.Keys.Shift)));
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// StandaloneTextControlWin32Adapter calls this so that both adapters derive identical ids.
    /// </summary>
    [NotNull]
    internal static string GetActionId([NotNull] MethodInfo method, [NotNull] ActionAttribute attribute)
    {
      string actionId = attribute.Name;
      return actionId ?? ("TextControl." + method.Name);
    }

    [NotNull]
    private static IExecutableAction AddAction([NotNull] string actionId, [NotNull] IActionManager actionManager)
    {
      // The action is created hidden and uses its id as the presentation text.
      return actionManager.CreateAction(actionId, new ActionPresentation(actionId) { Visible = false});
    }
  }
}
