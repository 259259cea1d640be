/*
 * Tests whether a command bar control's caption equals a command name, ignoring ampersands and one
 * leading "Jet# " prefix.
 */
using System;

namespace JetBrains.VsIntegration.ActionManagement
{
	public static class TodoRemove
	{
		[Obsolete("Possibly, should use control name for the command name rather than caption?.. Or CommandID?..")]
		public static bool ControlCaptionMatchesName(string cmdName, Microsoft.VisualStudio.CommandBars.CommandBarControl commandBarControl)
		{
			var caption = commandBarControl.Caption.Replace("&", "");
			// Ampersands are removed first, so "Jet# &Run" becomes "Run".
			if (caption.StartsWith("Jet# ")) caption = caption.Substring("Jet# ".Length);
			return caption == cmdName;
		}
	}
}
