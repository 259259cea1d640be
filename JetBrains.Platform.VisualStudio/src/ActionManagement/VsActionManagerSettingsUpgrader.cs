/*
 * Copies legacy XML user settings into the settings store. Upgrade keeps the bound store in a
 * field and asks the legacy provider to load two named sections, with this object as the reader.
 * Each load calls back into ReadFromXml, which branches on the section element's name and writes
 * the matching entries. The field is cleared in finally, so ReadFromXml can write only while
 * Upgrade is running.
 */
using System;
using System.ComponentModel.Design;
using System.Xml;
using JetBrains.ActionManagement;
using JetBrains.Application.Configuration;
using JetBrains.Application.Configuration.Upgrade;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ActionManagement
{
  [GlobalSettingsUpgrader]
  public class VsActionManagerSettingsUpgrader : IGlobalSettingsUpgrader, IXmlReadable
  {
    /// <summary>
    /// XML names in the ShortcutConflicts section: ConflictingActions/Action elements with an
    /// actionId and shortcut children, and vsCommands/vsCommand elements with id, scope and
    /// shortcut attributes.
    /// </summary>
    private const string ActionsElement = "ConflictingActions";
    private const string ActionElement = "Action";
    private const string ActionPath = ActionsElement + "/" + ActionElement;
    private const string ActionIDAttr = "actionId";
    private const string SHORTCUT_ATTR = "shortcut";
    private const string SCOPE_ATTR = "scope";
    private const string ID_ATTR = "id";
    private const string COMMAND_ELEM = "vsCommand";
    private const string COMMANDS_ELEM = "vsCommands";

    /// <summary>
    /// These names are passed to the legacy provider and are also compared with the element name in
    /// ReadFromXml.
    /// </summary>
    private const string ShortcutConflictsSectionName = "ShortcutConflicts";
    private const string ShortcutManagerSectionName = "ShortcutManager";
    private const string ACTIONS_WITH_SHORTCUTS_ELEMENT_NAME = "actionsWithShortcuts";
    private const string ACTION_ELEMENT_NAME = "action";
    private const string CONFLICTS_ELEMENT_NAME = "shortcutConflicts";
    private const string ACTION_ID_ATTRIBUTE = "id";

    /// <summary>
    /// Non-null only during Upgrade.
    /// </summary>
    private IContextBoundSettingsStore mySettingsStore;

    #region Upgrader implementation

    void IXmlReadable.ReadFromXml(XmlElement element)
    {
      // A null element means there is nothing to migrate for that section.
      if (element == null)
        return;

      XmlElement xmlElement;
      string id;

      if (element.Name == ShortcutManagerSectionName)
      {
        // Each actionsWithShortcuts/action element marks its id attribute as an action with
        // shortcuts.
        foreach (XmlElement e in element.SelectElements(string.Format("{0}/{1}", ACTIONS_WITH_SHORTCUTS_ELEMENT_NAME, ACTION_ELEMENT_NAME)))
        {
          xmlElement = e;
          id = xmlElement.GetAttribute(ACTION_ID_ATTRIBUTE);

            mySettingsStore.SetIndexedValue((VsActionManagerSettings s) => s.ActionsWithShortcuts, id, true);
        }
      }
      else if (element.Name == ShortcutConflictsSectionName)
      {
        // The accessor treats the indexed bool entries as a set of shortcuts for each action ID.
        OneToSetSettingAccessor<ConflictingActionsSettings, string, ActionShortcut> actionShortcuts =
          OneToSetSettingAccessor<ConflictingActionsSettings, string, ActionShortcut>.Create(mySettingsStore, settings => settings.Shortcuts);

        foreach (XmlElement e in element.SelectElements(ActionPath))
        {
          xmlElement = e;
          id = xmlElement.GetAttribute(ActionIDAttr);
          // XmlElement.GetAttribute returns an empty string when the attribute is missing, so
          // actions without an id are skipped.
          if (id != string.Empty)
          {
            // GetElementsByTagName matches descendants named "shortcut" at any depth; the constant
            // is used here as an element name.
            XmlNodeList vsshortcuts = xmlElement.GetElementsByTagName(SHORTCUT_ATTR);
            foreach (object vsshortcutthing in vsshortcuts)
            {
              XmlElement vsshortcut = vsshortcutthing as XmlElement;
              if (vsshortcut == null)
                continue;

              // Text that does not parse gives null and that shortcut is skipped.
              ActionShortcut shortcut = ShortcutUtil.ParseKeyboardShortcut(vsshortcut.InnerText);

              // Each shortcut is added as a single-item array, so several shortcut elements under
              // one action build up its set.
              if (shortcut != null)
                actionShortcuts.Add(id, new ActionShortcut[] {shortcut});
            }

          }
        }

        OneToSetSettingAccessor<KeyboardShortcutToVsCommandSettings, KeyboardShortcut, VsCommand> commands =
          OneToSetSettingAccessor<KeyboardShortcutToVsCommandSettings, KeyboardShortcut, VsCommand>.Create(mySettingsStore, s => s.Commands);

        // The vsCommands block is optional and is skipped when absent.
        XmlElement cmdsXml = element.SelectElement(COMMANDS_ELEM);
        if (cmdsXml != null)
        {
          foreach (XmlElement e in cmdsXml.SelectElements(COMMAND_ELEM))
          {
            CommandID cmdId = VsCommandIDConverter.ConvertFromInvariantString(e.GetAttribute(ID_ATTR));
            string scope = e.GetAttribute(SCOPE_ATTR);
            // Conversion failures are not caught here, while an unparsable shortcut yields null
            // and the entry is dropped below.
            ActionShortcut actionShortcut = ShortcutUtil.ParseKeyboardShortcut(e.GetAttribute(SHORTCUT_ATTR));

            // The key is the first keyboard shortcut of the parsed shortcut, or
            // KeyboardShortcut.Invalid if it has none. The value pairs the command with the full
            // shortcut and its scope.
            if (actionShortcut != null)
              commands.Add(actionShortcut.KeyboardShortcuts.FirstOrDefault(KeyboardShortcut.Invalid), new VsCommand[] {new VsCommand(cmdId, new VsShortcut(actionShortcut, scope))});
          }
        }
      }
    }

    public void Upgrade(IComponentSettingsProvider legacySettingsProvider, IContextBoundSettingsStore boundSettingsStore, Lifetime upgradeLifetime)
    {
      try
      {
        mySettingsStore = boundSettingsStore;
        // The two sections are loaded in turn and each triggers one ReadFromXml call.
        legacySettingsProvider.LoadSettings(this, XmlExternalizationScope.UserSettings, ShortcutManagerSectionName);
        legacySettingsProvider.LoadSettings(this, XmlExternalizationScope.UserSettings, ShortcutConflictsSectionName);
      }
      finally
      {
        mySettingsStore = null;
      }
    }

    #endregion
  }
}
