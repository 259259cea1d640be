/*
 * Static helpers that translate action IDs into Visual Studio command names, command IDs and
 * application IDs for dynamic commands. Name lookups go through the action manager's command sets
 * and then the shell's command-name mapping.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.ActionManagement
{
  public static class VsCommandActionManager
  {
    [NotNull]
    public static string GetVsCommandName([NotNull] IExecutableAction action, VsActionManager vsActionManager, Microsoft.VisualStudio.Shell.Interop.IVsCmdNameMapping vsCmdNameMapping)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      // The action ID is first resolved to a CommandID through the manager's command sets, and
      // that ID is then turned into a name through the mapping; vsActionManager is not checked for
      // null.
      return VsCommandHelpers.VsCommandIDToVsCommandName(vsActionManager.VsCommandSets.GetVsCommandIDByActionID(action.Id), vsCmdNameMapping);
    }

    public static string MakeVsAppIdForDynamicCommand(IUpdatableAction action, VsActionManager vsActionManager)
    {
      // For example, a prefix "P" and action ID "Foo.Bar" give "P.Foo_Bar".
      return vsActionManager.GetProductCommandPrefix() + "." + TranslateActionIdToVsCommandAppIdSuffix(action.Id);
    }

    [NotNull]
    public static string TranslateActionIdToVsCommandAppIdSuffix([NotNull] string actionId)
    {
      if (actionId == null)
        throw new ArgumentNullException("actionId");
      // Dots become underscores below, so an ID that already held underscores would collide with
      // one that did not: "A_B" and "A.B" would both map to "A_B".
      if (actionId.Contains("_"))
      {
        InvalidOperationException ex = new InvalidOperationException("It's not valid for an action ID to contain underscores because this causes ambiguity.");
        throw ex;
      }
      return actionId.Replace('.', '_');
    }

    [CanBeNull]
    public static System.ComponentModel.Design.CommandID TryGetOverriddenVsCommandID([NotNull] IExecutableAction action)
    {
      if (action == null)
        throw new ArgumentNullException("action");

      string overridenAction = action.OverridenAction;
      // The override is stored as an invariant string and parsed into a CommandID; a null or empty
      // override yields null.
      if (!string.IsNullOrEmpty(overridenAction))
        return VsCommandIDConverter.ConvertFromInvariantString(overridenAction);

      return null;
    }
  }
}
