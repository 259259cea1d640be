/*
 * Action handler that writes every action with conflicting shortcuts to an XML temporary file and
 * opens it in Notepad. For each action it lists its base shortcuts, and under each shortcut the VS
 * commands that clash with it in the matching VS scopes, producing
 * actions/action/shortcut/vsCommand elements. The file is deleted once Notepad exits.
 */
using System.Diagnostics;
using System.Xml;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.ActionManagement;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ActionManagement
{
  [ActionHandler]
  class DumpConflictingActionsActionHandler : IActionHandler
  {
    /// <summary>
    /// Always reports the action as available; nextUpdate is never consulted.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      VsShortcutManager shortcutManager = PlatformObsoleteStatics.Instance.GetComponent<VsShortcutManager>();
      VsShortcutConflictsManager conflictsManager = shortcutManager.ConflictsManager;
      var allActions = conflictsManager.GetConflictingActions();
      var xmlDocument = new XmlDocument();
      var actionsElement = XmlUtil.CreateElement(xmlDocument, "actions");

      foreach (IExecutableAction action in allActions)
      {
        var actionElement = actionsElement.CreateElement("action");
        actionElement.CreateAttributeWithValue("id", action.Id);
        actionElement.CreateAttributeWithValue("text", action.Presentation.Text);
        foreach (Pair<ActionShortcut, ShortcutScope> res in shortcutManager.GetBaseShortcuts(action))
        {
          ActionShortcut actionShortcut = res.First;
          ShortcutScope scope = res.Second;

          var shortcutElement = actionElement.CreateElement("shortcut");
          shortcutElement.SetAttribute("bindings", actionShortcut.GetBindingsString());
          // The action's shortcut scope is translated into VS scopes before clashes are looked up;
          // only the VsCommand half of each pair is written, and the bool is ignored.
          var conflicts = conflictsManager.GetConflicts(actionShortcut, shortcutManager.GetVsScopes(scope));
          foreach (Pair<VsCommand, bool> conflict in conflicts)
          {
            var vsCommand = conflict.First;
            var commandElement = shortcutElement.CreateElement("vsCommand");
            commandElement.SetAttribute("CommandID", VsCommandIDConverter.ConvertToInvariantString(vsCommand.CommandID));
            commandElement.SetAttribute("bindings", vsCommand.Shortcut.Shortcut.GetBindingsString());
          }
        }
      }

      FileSystemPath outFile = FileSystemDefinition.CreateTemporaryFile(null, ".txt", "ConflictingActions-");
      outFile.WriteStreamExclusive(xmlDocument.Save);

      var processInfo = new ProcessStartInfo("notepad.exe", outFile.FullPath);
      var notepad = Process.Start(processInfo);
      // Exited is raised only when EnableRaisingEvents is set; without it the temporary file would
      // never be deleted.
      notepad.EnableRaisingEvents = true;
      notepad.Exited += (_, __) => outFile.Delete();
    }
  }
}
