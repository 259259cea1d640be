/*
 * Action handler that brings back the most recently active tool window; it is enabled only while
 * the tool window manager remembers one.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Util;

namespace JetBrains.WindowManagement.Actions
{
	[ActionHandler("WindowManager.ActivateRecentTool")]
	public class ActivateToolContentActionHandler : IActionHandler
	{
		#region ActionHandler interface

		public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
		{
			// nextUpdate is never called, so enablement depends only on the last active instance.
			return Manager.LastActiveInstance.Value != null;
		}

		public void Execute(IDataContext context, DelegateExecute nextExecute)
		{
			ToolWindowInstance lastActiveInstance = Manager.LastActiveInstance.Value;
			if (lastActiveInstance != null)
			{
				// Execute reads and null-checks the instance again instead of relying on Update's
				// earlier answer.
				lastActiveInstance.Show(true);
			}
		}
		
	  #endregion

		private static ToolWindowManager Manager
		{
			// Resolved from the global component container on every access.
			get { return PlatformObsoleteStatics.Instance.GetComponent<ToolWindowManager>(); }
		}
	}
}
