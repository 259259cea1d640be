/*
 * Action handler for the "TestUpdatesXslt" action. Update returns true whatever the context, and
 * Execute fetches TestUpdatesXsltService through PlatformObsoleteStatics and calls its
 * ShowTestDialog.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;

namespace JetBrains.UI.Updates.Actions
{
  [ActionHandler("TestUpdatesXslt")]
  public class TestUpdatesXsltActionHandler : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<TestUpdatesXsltService>().ShowTestDialog();
    }
  }
}
