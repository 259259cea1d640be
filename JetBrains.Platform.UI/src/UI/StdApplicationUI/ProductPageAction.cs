/*
 * Handles the "ProductPage" action by opening the application descriptor's ProductURL through the
 * OpensUri component. Update returns true without changing the presentation.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Application;
using JetBrains.Util.dataStructures;

namespace JetBrains.UI.StdApplicationUI
{
  [ActionHandler("ProductPage")]
  internal class ProductPageAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // Both components are resolved from the global PlatformObsoleteStatics instance on every
      // execution.
      PlatformObsoleteStatics.Instance.GetComponent<OpensUri>().OpenUri(PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductURL);
    }
  }
}
