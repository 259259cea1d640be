/*
 * Hands the shell's IVsUIShell2 service to
 * VsSpecialColorTableFromSysColorEx.PopulateVsSpecialColorTable in its constructor, so the work
 * runs when the environment container creates this shared component.
 */
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.VsIntegration.UI;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.Application
{
	[EnvironmentComponent(Sharing.Common)]
	internal sealed class PopulateVsSpecialColorTable
	{
		public PopulateVsSpecialColorTable(IVsUIShell2 vsUiShell2)
		{
			VsSpecialColorTableFromSysColorEx.PopulateVsSpecialColorTable(vsUiShell2);
		}
	}
}
