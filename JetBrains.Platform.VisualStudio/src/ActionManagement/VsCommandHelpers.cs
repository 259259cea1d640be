/*
 * Walks Visual Studio command bars and converts between command IDs, command names and automation
 * Command objects. Both enumerators walk popups breadth-first through a queue. When reading a bar
 * fails, they add the error to the caller's CompoundException and keep going, so the caller checks
 * it after consuming the sequence. GetLocationInMainMenu uses EnumDescendantControls to find the
 * least nested matching control and joins the captions on its way into a menu path. Most lookups
 * come in pairs: the plain form throws on failure, and the Try form returns null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ActionManagement
{
	public static class VsCommandHelpers
	{
		#region Command bars

		/// <summary>
		/// Yields root first, then the sub-bar of each popup in breadth-first order. A bar is
		/// yielded before its children are read. Because this is an iterator, the argument checks
		/// run only when enumeration starts.
		/// </summary>
		[NotNull]
		public static IEnumerable<CommandBar> EnumDescendantCommandBars([NotNull] this CommandBar root, [NotNull] CompoundException cex)
		{
			if (root == null) throw new ArgumentNullException("root");
			if (cex == null) throw new ArgumentNullException("cex");

			var curBarsQueue = new Queue<CommandBar>(new[] { root });
			int curQueueItemIdx = -1;
			while (curBarsQueue.Any())
			{
				var curBar = curBarsQueue.Dequeue();
				curQueueItemIdx++;
				yield return curBar;

				try
				{
					var popups = curBar.Controls.OfType<CommandBarPopup>();
					// Only popups are descended into, and each contributes its own sub-bar.
					popups.Select(popup => popup.CommandBar).ForEach(curBarsQueue.Enqueue);
				}
				catch (Exception e)
				{
					// If reading the controls fails, that bar's subtree is skipped and the walk
					// goes on with the next queued bar.
					cex.Exceptions.Add(new LoggerException("Failed to enum command bar child controls.", e, ignoreFrames: 0));
				}
			}
		}

		/// <summary>
		/// Yields every control under root, popups included, each paired with the chain of popups
		/// above it from the top down. For example, a button in popup "File" on root yields
		/// (button, [File]), and controls directly on root get an empty chain.
		/// </summary>
		[NotNull]
		public static IEnumerable<JetTuple<CommandBarControl, CommandBarPopup[]>> EnumDescendantControls([NotNull] this CommandBar root, [NotNull] CompoundException cex)
		{
			if (root == null) throw new ArgumentNullException("root");
			if (cex == null) throw new ArgumentNullException("cex");

			// Each queue entry pairs a bar with the popup path that reaches it.
			var curBarsQueue = new Queue<JetTuple<CommandBar, CommandBarPopup[]>>(new[] { JetTuple.Of(root, EmptyArray<CommandBarPopup>.Instance) });
			int curQueueItemIdx = -1;
			while (curBarsQueue.Any())
			{
				var tuple = curBarsQueue.Dequeue();
				curQueueItemIdx++;

				List<CommandBarControl> childControls = null;
				try
				{
					// ToList reads the controls here, inside the try. If it throws, childControls
					// stays null and the bar yields nothing.
					childControls = tuple.A.Controls.OfType<CommandBarControl>().ToList();
					var popups = childControls.OfType<CommandBarPopup>();
					// A child's path is the parent's path plus this popup, built as a new array.
					popups.Select(popup => JetTuple.Of(popup.CommandBar, tuple.B.Concat(popup).ToArray())).ForEach(curBarsQueue.Enqueue);
				}
				catch (Exception e)
				{
					cex.Exceptions.Add(new LoggerException("Failed to enum command bar child controls.", e, ignoreFrames: 0));
				}

				// The yield sits outside the try because C# forbids yield return inside a try
				// block that has a catch.
				if (childControls != null) foreach (var ctrl in childControls) yield return JetTuple.Of(ctrl, tuple.B);
			}
		}

		#endregion

		#region VS command names and IDs

		/// <summary>
		/// Joins captions, so "&amp;File" and "&amp;Open" give "File / Open".
		/// </summary>
		private const string MenuPathSeparator = " / ";

		/// <summary>
		/// Returns an empty string when the main menu can't be fetched or no control matches.
		/// Enumeration errors are logged, not thrown.
		/// </summary>
		[NotNull]
		public static string GetLocationInMainMenu([NotNull] CommandID commandid, DTE dte)
		{
			if (commandid == null) throw new ArgumentNullException("commandid");

			CommandBar mainMenuBar;
			try
			{
				// A null dte or a missing "MenuBar" bar lands in the catch and returns "".
				mainMenuBar = ((CommandBars)dte.CommandBars)["MenuBar"];
			}
			catch (Exception exc)
			{
				Logger.LogException(new InvalidOperationException("Could not get the main menu command bar.", exc));
				return "";
			}

			var cex = new CompoundException();
			// Only buttons and combo boxes can match. OrderBy on path length picks the shallowest
			// match, and because it is stable, ties keep breadth-first order.
			var foundButtonTuple = mainMenuBar.EnumDescendantControls(cex).Where(tuple => tuple.A is CommandBarButton || tuple.A is CommandBarComboBox).Where(tuple => commandid.Equals(tuple.A.TryGetVsControlCommandID(dte))).OrderBy(tuple => tuple.B.Length).FirstOrDefault();
			// OrderBy forces the whole tree to be walked, so cex holds every enumeration failure
			// by this point.
			if (cex.Exceptions.Any())
			{
				Logger.LogException(cex);
				cex.Exceptions.Clear();
			}

			return foundButtonTuple == null ? "" : foundButtonTuple.B.Select(popup => popup.Caption).Concat(foundButtonTuple.A.Caption).Select(capt => capt.Replace("&", "")).AggregateString(MenuPathSeparator);
		}

		/// <summary>
		/// Searches only the direct children of parentCommandBar for a control bound to the same
		/// command ID. Only if none is found does it add a new control at position, so repeated
		/// calls don't add duplicates.
		/// </summary>
		[NotNull]
		public static CommandBarControl GetOrCreateChildControl([NotNull] this CommandBar parentCommandBar, [NotNull] Command command, int position, DTE dte)
		{
			if (parentCommandBar == null) throw new ArgumentNullException("parentCommandBar");
			if (command == null) throw new ArgumentNullException("command");

			var commandid = command.GetCommandID();
			var control = parentCommandBar.Controls.Cast<CommandBarControl>().FirstOrDefault(ctrl => commandid.Equals(ctrl.TryGetVsControlCommandID(dte)));
			return control ?? (CommandBarControl) command.AddControl(parentCommandBar, position);
		}

		[NotNull]
		public static Command GetVsCommandAutomationObject([NotNull] CommandID commandid, DTE dte)
		{
			if (commandid == null) throw new ArgumentNullException("commandid");

			try
			{
				// Commands are looked up by the GUID in braced "B" format plus the numeric ID.
				return dte.Commands.Item(commandid.Guid.ToString("B"), commandid.ID);
			}
			catch (Exception exc)
			{
				throw new InvalidOperationException(string.Format("Could not get VS command by its ID {0}.", commandid), exc);
			}
		}

		[CanBeNull]
		public static Command TryGetVsCommandAutomationObject([NotNull] CommandID commandid, DTE dte)
		{
			if (commandid == null) throw new ArgumentNullException("commandid");

			try
			{
				return dte.Commands.Item(commandid.Guid.ToString("B"), commandid.ID);
			}
			catch (Exception exc)
			{
				// Any failure, including an unknown command, is swallowed and returned as null.
				Logger.DropException(exc);
				return null;
			}
		}

		[NotNull]
		public static string VsCommandIDToVsCommandName([NotNull] CommandID commandid, IVsCmdNameMapping vsCmdNameMapping)
		{
			if (commandid == null) throw new ArgumentNullException("commandid");

			Guid commandguid = commandid.Guid;
			string commandname;
			// A failing HRESULT raises an error, and a successful call that yields a null name is
			// also rejected just below.
			HResultsEx.AssertSucceeded(vsCmdNameMapping.MapGUIDIDToName(ref commandguid, (uint)commandid.ID, 0, out commandname), string.Format("Could not get the VS Command Name for the VS Command ID {0}.", commandid));
			if (commandname == null) throw new InvalidOperationException(string.Format("Could not get the VS Command Name for the VS Command ID {0}. The result was Null.", commandid));
			return commandname;
		}

		[CanBeNull]
		public static string TryMapVsCommandIDToVsCommandName([NotNull] CommandID commandid, IVsCmdNameMapping vsCmdNameMapping)
		{
			if (commandid == null) throw new ArgumentNullException("commandid");

			Guid commandguid = commandid.Guid;
			string res;
			// Unlike the plain version, a success with a null name comes back as null.
			return vsCmdNameMapping.MapGUIDIDToName(ref commandguid, (uint)commandid.ID, 0, out res).SUCCEEDED() ? res : null;
		}

		[NotNull]
		public static CommandID VsCommandNameToVsCommandID([NotNull] string commandname, IVsCmdNameMapping vsCmdNameMapping)
		{
			if (commandname == null) throw new ArgumentNullException("commandname");

			Guid commandguid;
			uint commandid;
			HResultsEx.AssertSucceeded(vsCmdNameMapping.MapNameToGUIDID(commandname, out commandguid, out commandid), string.Format("Could not get the VS Command ID for the VS Command Name {0}.", commandname.QuoteIfNeeded()));
			// A success that still yields an empty GUID counts as not found.
			if (commandguid == Guid.Empty) throw new InvalidOperationException(string.Format("Could not get the VS Command ID for the VS Command Name {0}. The result was Null.", commandname.QuoteIfNeeded()));
			return new CommandID(commandguid, (int)commandid);
		}

		[CanBeNull]
		public static CommandID TryMapVsCommandNameToVsCommandID([NotNull] string commandname, IVsCmdNameMapping vsCmdNameMapping)
		{
			if (commandname == null) throw new ArgumentNullException("commandname");

			Guid commandguid;
			uint commandid;
			// Here a success with an empty GUID is returned as a CommandID rather than null.
			return vsCmdNameMapping.MapNameToGUIDID(commandname, out commandguid, out commandid).SUCCEEDED() ? new CommandID(commandguid, (int)commandid) : null;
		}

		#endregion

	}
}
