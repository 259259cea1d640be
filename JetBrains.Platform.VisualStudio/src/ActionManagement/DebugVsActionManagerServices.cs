/*
 * Diagnostic helpers that write Visual Studio's DTE commands and command-bar tree to a text writer
 * or the logger, and remove product commands and buttons. DumpCommandBars walks each top-level
 * bar, and DumpCommandBar and DumpCommandBarControl call each other through popups, indenting two
 * spaces per nesting level. RemoveProductCommandsAndButtons runs a cancelable two-step task: first
 * it deletes DTE commands whose command set the action manager recognizes as a product set, then a
 * command-bar traverser deletes the bars it selects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using JetBrains.Application.Progress;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.StatusBar;
using Microsoft.VisualStudio.CommandBars;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ActionManagement
{
	public static class DebugVsActionManagerServices
	{
		public static void DumpBindings(DTE dte)
		{ DumpBindings(Logger.GetLogWriter(), dte); }

		public static void DumpBindings(TextWriter tw, DTE dte)
		{
			// Commands with a null name are skipped; each other command prints its name, GUID,
			// numeric ID and bindings.
			foreach (Command c in ((_DTE)dte).Commands)
				if (c.Name != null)
				{
					IList<object> bindings = c.GetBindings();
					var sb = new System.Text.StringBuilder();
					// Every binding gets a trailing comma, so two bindings a and b print as
					// "a,b,".
					for (int i = 0; i < bindings.Count; i++)
						sb.Append(bindings[i] + ",");
					tw.WriteLine("Command {0} GUID:{1} ID: {2} bindings {3}", c.Name, c.Guid, c.ID, sb);
				}
		}

		public static void DumpCommandBar(TextWriter to, int level, CommandBar commandBar, DTE dte)
		{
			to.WriteLine("{0}{1}", new String(' ', level * 2), commandBar.Name);


			foreach (CommandBarControl control in commandBar.Controls)
				DumpCommandBarControl(to, level + 1, control, dte);
		}

		public static void DumpCommandBarControl(TextWriter to, int level, CommandBarControl control, DTE dte)
		{
			// Controls without a resolvable VS command ID return here, so neither they nor a
			// popup's child bar are printed.
			var id = control.TryGetVsControlCommandID(dte);
			if (id == null)
				return;

			Command command;
			try
			{
				// Any exception from the lookup by braced GUID string and numeric ID is caught,
				// leaving the command name null in the output line.
				command = ((_DTE)dte).Commands.Item(id.Guid.ToString("B"), id.ID);
			}
			catch (Exception)
			{
				command = null;
			}
			string name = command == null ? null : command.Name;
			to.WriteLine("{0}Type:{1} Caption:{2} Id:{3} Tag:{4} InstanceId:{5}, Guid:{6}, ID:{7}, CommandName:{8}, BuiltIn:{9}",
				new String(' ', level * 2), control.Type, control.Caption, control.Id, control.Tag, control.InstanceId, id.Guid, id.ID, name, control.BuiltIn);

			// A popup recurses back into DumpCommandBar one level deeper, which builds the
			// indented tree.
			var popup = control as CommandBarPopup;
			if (popup != null)
				DumpCommandBar(to, level + 1, popup.CommandBar, dte);
		}

		public static void DumpCommandBars(TextWriter to, DTE dte)
		{
			foreach (CommandBar commandBar in (_CommandBars)((_DTE)dte).CommandBars)
				DumpCommandBar(to, 0, commandBar, dte);
		}

		/// <summary> Removes commands whose GUIDs are within known product command set GUIDs.</summary>
		public static void RemoveProductCommandsAndButtons(VsActionManager vsActionManager, DTE dte, IStatusBar statusBar, UITaskExecutor uiTaskExecutor)
		{
			VsActionManagerCommandSets cmdsets = vsActionManager.VsCommandSets;

			uiTaskExecutor.SingleThreaded.ExecuteTask("RemoveProductCommandsAndButtons",
				TaskCancelable.Yes, pi =>
				{
					// Two progress units: the first covers command deletion through a
					// sub-progress, the second the button pass.
					pi.Start(2, "Removing Commands");
					pi.Advance(1.0, subProgress =>
					{
						// Process and remove all DTE commands.
						var commands = ((_DTE)dte).Commands.OfType<Command>().ToList();
						commands.ForEachWithProgress(subProgress, "Removing Commands", command =>
						{
							// Each command is handled inside Logger.Catch, so a failure on one
							// command does not abort the rest of the list.
							Logger.Catch(() =>
							{
								if (cmdsets.IsProductCommandSet(command.GetCommandID()))
									command.Delete();
							});
						});
					});
					// Cancelling during the command pass skips the button pass and the final
					// progress steps.
					if (pi.IsCanceled) return;

					pi.TaskName = "Removing Buttons";
					Logger.Catch(() => new ProductCommandRemover().TraverseCommandBars(dte, statusBar));
					pi.Advance();
					pi.Stop();
				});


			new ProductCommandRemover().TraverseCommandBars(dte, statusBar);
		}

		class ProductCommandRemover : CommandBarTraverserBase
		{
			public ProductCommandRemover()
				: base("JetControlTag")
			{ }

			/// <summary>
			/// Called by the base traverser for each bar it selects; a delete failure is logged
			/// silently and does not leave this method.
			/// </summary>
			protected override void ProcessCommandBar(CommandBar commandBar)
			{
				try
				{
					commandBar.Delete();
				}
				catch (Exception ex)
				{
					Logger.LogExceptionSilently(ex);
				}
			}
		}
	}
}
