/*
 * Expand and collapse handlers act on an IExpandCollapseProvider looked up in the data context
 * under EXPAND_COLLAPSE_PROVIDER. Both share one Update that enables the action only when a
 * provider is present; each Execute then calls Expand or Collapse on it.
 */
using JetBrains.Application.DataContext;
using JetBrains.ActionManagement;

namespace JetBrains.UI.ActionSystem.Actions
{
  public static class ExpandCollapseDataConstants
  {
    public static readonly DataConstant<IExpandCollapseProvider> EXPAND_COLLAPSE_PROVIDER = new DataConstant<IExpandCollapseProvider>("ExpandCollapseProvider");
  }

  abstract class ExpandCollapseActionHandler : IActionHandler
  {
    public abstract void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute);

    public IExpandCollapseProvider GetProvider(JetBrains.Application.DataContext.IDataContext context)
    {
      return context.GetData(ExpandCollapseDataConstants.EXPAND_COLLAPSE_PROVIDER);
    }

    public bool Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Execute looks the provider up again, so it expects the same context to still supply one.
      return GetProvider(context) != null;
    }
  }

  [ActionHandler]
  class ExpandActionHandler : ExpandCollapseActionHandler
  {
    public override void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      GetProvider(context).Expand();
    }
  }

  [ActionHandler]
  class CollapseActionHandler : ExpandCollapseActionHandler
  {
    public override void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      GetProvider(context).Collapse();
    }
  }
}
