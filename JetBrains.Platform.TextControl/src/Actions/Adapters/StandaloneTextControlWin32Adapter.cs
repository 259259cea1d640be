/*
 * Maps raw keys directly to text control actions. The constructor scans TextControlActions the
 * same way ActionSystemAdapter does. It maps each ShortcutAttribute key to an invocator for the
 * action id, and for caret methods maps the key plus Shift to a ShiftInvocator for the
 * ".Selection" id. ProcessKey looks up the pressed key and asks the action manager to run the
 * mapped action, returning whether it ran. When two methods declare the same key, the one scanned
 * later replaces the earlier mapping.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Extension;
using JetBrains.TextControl.Impl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.DataFlow;
using System.Linq;

namespace JetBrains.TextControl.Actions.Adapters
{
  [ShellComponent]
  public class StandaloneTextControlWin32Adapter
  {
    /// <summary>
    /// Runs one action id through the action manager inside a reentrancy guard whose key includes
    /// that id.
    /// </summary>
    private class Invocator
    {
      private readonly MethodInfo myMethod;
      private readonly string myActionId;
      private readonly bool myIsEditing;
      private readonly IThreading myInvocator;

      public Invocator(string actionId, MethodInfo method, bool isEditing, IThreading invocator)
      {
        myMethod = method;
        myActionId = actionId;
        myIsEditing = isEditing;
        myInvocator = invocator;
      }

      public virtual bool Invoke(ITextControl textControl, IActionManager actionman)
      {
        // Stays false if the guard does not run the delegate or the action is not available.
        bool result = false;

        myInvocator.ReentrancyGuard.TryExecute("StandaloneTextControlWin32Adapter.Invoke+" + myActionId, () =>
          result = actionman.ExecuteActionIfAvailable(myActionId));
        return result;
      }
    }
    
    /// <summary>
    /// Sets ShiftMode on the control's Actions before the base call and clears it afterwards, but
    /// only when the control is a TextControlImpl.
    /// </summary>
    private class ShiftInvocator : Invocator
    {
      public ShiftInvocator(string name, MethodInfo method, bool isEditing, IThreading invocator) : base(name, method, isEditing, invocator)
      {
      }

      public override bool Invoke(ITextControl textControl, IActionManager actionman)
      {
        if (textControl is TextControlImpl)
          ((TextControlImpl) textControl).Actions.ShiftMode = true;

        bool result = base.Invoke(textControl, actionman);

        if (textControl is TextControlImpl)
          ((TextControlImpl) textControl).Actions.ShiftMode = false;

        return result;
      }
    }

    private readonly IActionManager myActionManager;
    private readonly IDictionary<Keys, Invocator> myKeysToInvocators = new Dictionary<Keys, Invocator>();

    public StandaloneTextControlWin32Adapter(IActionManager actionman, IThreading invocator)
    {
      myActionManager = actionman;
      MethodInfo[] methodInfos = typeof (TextControlActions).GetMethods();
      foreach (MethodInfo method in methodInfos)
      {
        object[] actionAttributes = method.GetCustomAttributes(typeof (ActionAttribute), true);
        if (actionAttributes.Length > 0)
        {
          ActionAttribute attribute = (ActionAttribute) actionAttributes[0];
          string actionId = ActionSystemAdapter.GetActionId(method, attribute);
          List<ShortcutAttribute> shortcutAttributes = method.GetCustomAttributes<ShortcutAttribute>(true).ToList();
          bool isEditing = method.IsDefined(typeof(EditingAttribute), true);

          // One invocator is shared by every plain shortcut of this method.
          Invocator invocator1 = new Invocator(actionId, method, isEditing, invocator);

          for (int i = 0; i < shortcutAttributes.Count; i++)
          {
            ShortcutAttribute shortcutAttribute = shortcutAttributes[i];
            // Indexer assignment instead of Add, so a duplicate key overwrites the earlier entry
            // rather than throwing.
            myKeysToInvocators[shortcutAttribute.Key] = invocator1;
          }

          if (method.IsDefined(typeof(CaretAttribute), true))
          {
            ShiftInvocator invocator2 = new ShiftInvocator(actionId + ".Selection", method, isEditing, invocator);
            for (int i = 0; i < shortcutAttributes.Count; i++)
            {
              ShortcutAttribute shortcutAttribute = shortcutAttributes[i];
              // For example, a Down shortcut on a caret method maps Shift+Down to the ".Selection"
              // action.
              myKeysToInvocators[shortcutAttribute.Key | Keys.Shift] = invocator2;
            }
          }
        }
      }
    }

    public bool ProcessKey(Keys key, ITextControl textControl)
    {
      // A key with no mapping yields null and falls through to false.
      Invocator invocator = myKeysToInvocators.TryGetValue(key);
      if (invocator != null)
      {
        // ShiftMode exists only on TextControlImpl, so for other controls a selection key is
        // reported as unhandled.
        if (invocator is ShiftInvocator && !(textControl is TextControlImpl))
          return false;

        return invocator.Invoke(textControl, myActionManager);
      }

      return false;
    }
  }
}
