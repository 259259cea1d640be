/*
 * Asks the user, in a modal dialog, for a new name for a tab or other named item. Empty names and
 * names already taken by siblings are rejected. Returns the accepted name, or null when the dialog
 * is dismissed.
 */
using System;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.CommonDialogs;
using JetBrains.Util;

namespace JetBrains.UI.ToolWindowManagement
{
  [ShellComponent(ProgramConfigurations.VS_ADDIN | ProgramConfigurations.TEST)]
  public class TabRenamePrompt
  {
    private readonly UIApplication myUiApplication;
    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly FormValidators myFormValidators;

    public TabRenamePrompt(UIApplication uiApplication, IApplicationDescriptor applicationDescriptor,
                           WindowsMessageHookManager windowsMessageHookManager, FormValidators formValidators)
    {
      myUiApplication = uiApplication;
      myApplicationDescriptor = applicationDescriptor;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myFormValidators = formValidators;
    }

    public string Prompt(string sourcename, string instanceName = "Tab", string[] otherInstancesNames = null)
    {
      // Example with the default: the title is "Rename Tab" and the description is "Tab name".
      instanceName = instanceName.Capitalize();

      string title = String.Format("Rename {0}", instanceName);
      string description = String.Format("{0} name", instanceName);
      Func<string, string> validator = s => NameValidator(s, instanceName, otherInstancesNames);

      using (var dialog = new PromptWinForm(myUiApplication.MainWindow, title, description, sourcename, validator,
                                            myApplicationDescriptor, myWindowsMessageHookManager, myFormValidators))
      {
        // The dialog starts with sourcename filled in and checks input with NameValidator; only a
        // confirmed dialog returns its value.
        if (dialog.ShowDialog())
          return dialog.Value;
      }

      return null;
    }

    /// <summary>
    /// Returns an error message, or null when the name is accepted. The duplicate check is exact
    /// and case-sensitive: with others {"Build", "Run"}, "Run" is refused but "run" passes. A null
    /// otherInstancesNames skips the duplicate check.
    /// </summary>
    private static string NameValidator(string newTitle, string instanceName, string[] otherInstancesNames)
    {
      if (string.IsNullOrEmpty(newTitle))
      {
        return String.Format("{0} name can not be empty", instanceName);
      }

      if (otherInstancesNames != null && Array.IndexOf(otherInstancesNames, newTitle) != -1)
      {
        return String.Format("{0} with name \"{1}\" already exists", instanceName, newTitle);
      }

      return null;
    }
  }
}
