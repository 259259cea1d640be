/*
 * Always-enabled handler that opens the feedback URL, obtained from the license checker, through
 * the UI application.
 */
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.UI.Application;

namespace JetBrains.UI.ActionSystem.Actions
{
    [ActionHandler]
    class SubmitFeedbackAction : IActionHandler
    {
        public void Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
        {
            var url = PlatformObsoleteStatics.Instance.GetComponent<ILicenseCheckerComponent>().GetSubmitFeedbackUrl();
            // A null URL makes Execute do nothing.
            if (url != null)
            {
                PlatformObsoleteStatics.Instance.GetComponent<UIApplication>().OpenUri(url);
            }
        }

        public bool Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            // Update has no condition, so the action stays enabled even when no URL is available.
            return true;
        }
    }
}
