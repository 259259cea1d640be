/*
 * Handles an action by looking up the tool window descriptor of type T and the ToolWindowManager
 * through PlatformObsoleteStatics, then showing that descriptor's tool window class; Update
 * reports the action as handled in every context.
 */
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Util;
using JetBrains.UI.ToolWindowManagement;

namespace JetBrains.UI.ToolWindowManagement
{
    public class ActivateToolWindowActionHandler<T> : IActionHandler where T:ToolWindowDescriptor
    {
        public bool Update([NotNull] IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            return true;
        }

        public void Execute([NotNull] IDataContext context, DelegateExecute nextExecute)
        {
            var statics = PlatformObsoleteStatics.Instance;
            var instance = statics.GetComponent<T>();
            var manager = statics.GetComponent<ToolWindowManager>();
            // Classes is indexed by the descriptor instance, so T must be registered as a
            // component for GetComponent to find it.
            manager.Classes[instance].Show(true);
        }
    }
}
