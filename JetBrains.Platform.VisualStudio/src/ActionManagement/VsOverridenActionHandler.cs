/*
 * Action handler that always reports itself as available and, when run, only raises Executed,
 * without calling the next handler in the chain.
 */
using JetBrains.Application.DataContext;
using JetBrains.ActionManagement;
using System;

namespace JetBrains.VsIntegration.ActionManagement {
  public class VsOverridenActionHandler : IActionHandler {

    public event Action Executed;

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) {
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute) {
      if (Executed != null) Executed();
    }
  }
}
