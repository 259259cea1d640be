/*
 * Action handler whose visibility follows the first copy-item action in the action group named by
 * the constructor's id.
 */
using System;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Util;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class CopyLayerToLayerAction : IActionHandler
  {
    private readonly string myActionId;

    public CopyLayerToLayerAction([NotNull] String sActionId)
    {
      if (sActionId == null) throw new ArgumentNullException("sActionId");
      myActionId = sActionId;
    }

    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      var actionGroup = PlatformObsoleteStatics.Instance.GetComponent<IActionManager>().GetActionGroup(myActionId);

      // First throws when the group holds no executable action whose id starts with the item
      // prefix, so the group must contain at least one.
      var firstItemAction = actionGroup.Actions.OfType<IExecutableAction>().
        Where(action => action.Id.StartsWith(CopyLayerToLayer_Item_XXAction.myActionPrefix)).First();

      // The item is updated against the same data context before its Visible flag is read, so the
      // result matches the current context.
      firstItemAction.Update(context);
      return firstItemAction.Presentation.Visible;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
    }
  }
}
