/*
 * Test action handlers: a combo box handler bound to two action IDs, and a button that always
 * shows a message.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.ProjectModel.DataContext;
using DataConstants = JetBrains.ProjectModel.DataContext.DataConstants;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Actions
{
  [ActionHandler("TestComboBox", "TestComboBox2")]
  internal class TestComboBoxAction : IActionHandler
  {
    /// <summary>
    /// Shared by both action IDs this handler serves; Update shows it as the combo box selection
    /// and Execute overwrites it.
    /// </summary>
    private string myCurrentItem;

    #region IActionHandler Members

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Without a solution in the context the combo box is disabled and its items are left unset.
      if (!context.CheckAllNotNull(DataConstants.SOLUTION)) return false;

      var data = context.GetData(ActionManagement.VsActionManager.DataConstants.COMBO_BOX_DATA);
      if (data != null)
      {
        // The item list is rebuilt on each update, and the remembered selection is restored after
        // it.
        data.Items = new[] {"Foo", "Bar", "Oops", "SADFASDSFDSFDS"};
        data.CurrentItem = myCurrentItem;
      }
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var data = context.GetData(ActionManagement.VsActionManager.DataConstants.COMBO_BOX_DATA);
      myCurrentItem = data.CurrentItem;
      MessageBox.ShowInfo("Selected item:" + myCurrentItem);
    }

    #endregion
  }

  [ActionHandler("DynamicButton")]
  internal class DynamicButtonHandler : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      MessageBox.ShowInfo("Dynamic Button");
    }
  }
}
