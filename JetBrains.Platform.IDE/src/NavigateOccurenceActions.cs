/*
 * Binds the go-to-next and go-to-previous occurrence actions to whichever provider
 * NavigateOccurenceManager reports as active for the current data context. Each handler fetches
 * the manager from the global component container on every Update and Execute call. The action is
 * enabled only when a provider exists and can move in that direction. When no provider is found,
 * Execute does nothing.
 */
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;

namespace JetBrains.IDE
{
  internal abstract class NavigateOcurrenceActionHandler : IActionHandler
  {
    public abstract bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate);
    public abstract void Execute(IDataContext context, DelegateExecute nextExecute);
  }

  [ActionHandler("GotoNextOccurence")]
  internal class GotoNextOccurenceActionHandler : NavigateOcurrenceActionHandler
  {
    public override bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var provider = PlatformObsoleteStatics.Instance.GetComponent<NavigateOccurenceManager>().GetActiveProvider(context);
      // Returning false disables the action, and nextUpdate is never called, so the decision rests
      // entirely on the active provider.
      return provider != null && provider.NextExists;
    }

    public override void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // Execute looks the provider up again instead of reusing the one seen in Update, and it
      // silently does nothing when none is found.
      var provider = PlatformObsoleteStatics.Instance.GetComponent<NavigateOccurenceManager>().GetActiveProvider(context);
      if(provider != null)
      {
        provider.MoveToNextOccurence();
      }
    }
  }

  [ActionHandler("GotoPreviousOccurence")]
  internal class GotoPreviousActionHandler : NavigateOcurrenceActionHandler
  {
    public override bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var provider = PlatformObsoleteStatics.Instance.GetComponent<NavigateOccurenceManager>().GetActiveProvider(context);
      return provider != null && provider.PreviousExists;
    }

    public override void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var provider = PlatformObsoleteStatics.Instance.GetComponent<NavigateOccurenceManager>().GetActiveProvider(context);
      if (provider != null)
      {
        provider.MoveToPreviousOccurence();
      }
    }
  }
}
