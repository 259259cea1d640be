/*
 * Loads action definitions into Visual Studio, sending inserts whose group id starts with "VS#"
 * into real Visual Studio command bars found through DTE, and handing every other insert to the
 * base loader. For a VS insert, the child actions are loaded first. The insert is skipped when
 * every loaded action is already a VS command-table action. Otherwise the target bar is resolved,
 * an anchor position is turned into a 1-based control index, and the remaining actions are added
 * there. Progress is nested: the load of all XML infos, then one XML info, then one insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EnvDTE;
using JetBrains.ActionManagement;
using JetBrains.ActionManagement.ActionLoader;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Controls;
using JetBrains.Util;
using Microsoft.VisualStudio.CommandBars;

namespace JetBrains.VsIntegration.ActionManagement {
  /// <summary>
  /// Shell-level component that takes a VsActionManager and keeps it typed, so VS-specific calls
  /// such as IsVsCtoAction can be made on it.
  /// </summary>
  [ShellComponent]
  public class VsActionLoader : JetBrains.ActionManagement.ActionLoader.ActionLoader {
    private readonly DTE myDte;
    private VsActionManager myActionManager;
    public VsActionManager ActionManager {
      get => myActionManager; private set { myActionManager = value; }
    }

    public VsActionLoader(
      Lifetime lifetime,
      VsActionManager actionManager,
      IShortcutManager shortcutManager,
      PartsCatalogueSet catalogSet,
      IApplicationDescriptor applicationDescriptor,
      ProductConfigurations productConfigurations,
      DTE dte)
      : base(lifetime, actionManager, shortcutManager, catalogSet, applicationDescriptor, productConfigurations, false) {

      myDte = dte;
      ActionManager = actionManager;

      // Runs after myDte and ActionManager are set, because the VS insert path in this class reads
      // both.
      Init_ActionXmlsAndHandlersFromAssemblies(catalogSet, applicationDescriptor);
    }

    #region Misc handlers

    [CanBeNull] private IProgressIndicator myInitProgressIndicator;
    [CanBeNull] private IProgressIndicator myLoadActionsProgressIndicator;

    #region Load with progress indicator

    public override void OnAfterLoadActions(ICollection<ActionsXmlInfo> infos) {
      base.OnAfterLoadActions(infos);
      if (myInitProgressIndicator != null)
        myInitProgressIndicator.Stop();
    }

    /// <summary>
    /// Sizes the outer indicator with one unit per XML info, before the base loader starts going
    /// through them.
    /// </summary>
    public override void OnBeforeLoadActions(ICollection<ActionsXmlInfo> infos) {
      if (myInitProgressIndicator != null)
        myInitProgressIndicator.Start(infos.Count);
      base.OnBeforeLoadActions(infos);
    }

    public override void OnBeforeLoadActions(ActionsXmlInfo info) {
      if (myInitProgressIndicator != null) {
        // Each XML info gets a child indicator worth one unit of the outer one, split into one
        // step per insert element; the matching overload below stops it and clears it.
        myLoadActionsProgressIndicator = new SubProgressIndicator(myInitProgressIndicator, 1);
        myLoadActionsProgressIndicator.Start(info.InsertElements.Count);
      }
      base.OnBeforeLoadActions(info);
    }

    public override void OnAfterLoadActions(ActionsXmlInfo info) {
      base.OnAfterLoadActions(info);
      if (myInitProgressIndicator != null) {
        myLoadActionsProgressIndicator.Stop();
        myLoadActionsProgressIndicator = null;
      }
    }

    #endregion

    protected override void ProcessInsert(XmlElement e, ActionsXmlInfo info, IDictionary<string, PartCatalogueType> mapIconClasses) {

      // GetAttribute returns an empty string when the attribute is absent, so the emptiness checks
      // below also cover missing attributes.
      string vsCommandBar = e.GetAttribute("vsCommandBar");
      var groupId = e.GetAttribute("group-id");

      if (string.IsNullOrEmpty(groupId) || !groupId.StartsWith("VS#")) {
        // for not Visual Studio commands there is no need to delete and re-add buttons
        base.ProcessInsert(e, info, mapIconClasses);
      } else {
        var actions = new List<IActionBase>();
        // A child that fails to load is logged and skipped, and its siblings are still inserted.
        foreach (XmlElement ae in XmlUtil.ChildElements(e)) {
          try {
            actions.Add(LoadAction(ae, info, null, mapIconClasses));
          } catch (Exception ex) {
            var ex2 = new InvalidOperationException("Failed to insert an action into the group because it failed to load.", ex);
            Logger.LogException(ex2);
          }
        }

        // Actions that are not IUpdatableAction count as VS actions here. An insert whose actions
        // are all VS command-table actions, including an insert with no actions at all, adds
        // nothing.
        Func<IActionBase, bool> isVsAction = act => !(act is IUpdatableAction) || ActionManager.IsVsCtoAction(((IUpdatableAction)act).Id);
        if (actions.All(isVsAction)) return;

        // Keeps the non-VS actions. Non-updatable actions pass this filter as well, so those are
        // still inserted.
        Func<IActionBase, bool> isNotVsAction = act => !(act is IUpdatableAction) || !ActionManager.IsVsCtoAction(((IUpdatableAction)act).Id);

        // A vsCommandBar attribute, when present, names the target bar in place of group-id.
        var insertGroupId = StringUtil.IsEmpty(vsCommandBar) ? groupId : vsCommandBar;

        // Takes one unit of the current XML info's indicator, or a null indicator when no progress
        // is tracked, and disposes it after the insert.
        using (IProgressIndicator pi = myLoadActionsProgressIndicator != null ? new SubProgressIndicator(myLoadActionsProgressIndicator, 1) : NullProgressIndicator.Instance) {
          ProcessInsert_IntoVsCommandBar(actions.Where(isNotVsAction).ToList(), e, insertGroupId, info, pi);
        }
      }
    }

    private void ProcessInsert_IntoVsCommandBar(List<IActionBase> actions, XmlElement xmlInsert, string sInsertIntoGroupId, ActionsXmlInfo info, IProgressIndicator pi) {
      CommandBar parentCommandBar;
      CommandBarButton parentCommandBarButton;
      int? parentCommandBarControlIndex;
      // With the "VS#TOOLBARS" target no bar is looked up, so parentCommandBar stays null and the
      // method returns without inserting.
      bool isTopMenu = sInsertIntoGroupId == "VS#TOOLBARS";
      if (!isTopMenu) {
        VsCommandHelpersTodo.TryFindVsMenuItem(sInsertIntoGroupId, out parentCommandBar, out parentCommandBarButton, out parentCommandBarControlIndex, myDte);
      } else {
        parentCommandBar = null;
      }

      if (parentCommandBar == null) {
        return;
      }

      // Two units: one for the optional cleanup below, one for the rest. The cleanup runs only
      // while the action manager is initializing.
      pi.Start(2);
      if (ActionManager.IsActionManagerInitializing) {
        pi.Advance(1, subin => VsCommandHelpersTodo.DeleteReSharperMenuItemsFromCommandBar(parentCommandBar, subin, myDte, ActionManager));
      }

      AnchorPosition position;
      int? anchorIndex;
      ProcessInsert_IntoVsCommandBar_GetPositionAndAnchor(sInsertIntoGroupId, parentCommandBar, xmlInsert, info, out position, out anchorIndex);

      int insertionIndex;
      switch (position) {
      case AnchorPosition.First:
        insertionIndex = 1;
        break;
      case AnchorPosition.Last:
        // Controls are 1-based, so with 5 controls Count + 1 = 6 appends after the last one.
        insertionIndex = parentCommandBar.Controls.Count + 1;
        break;
      case AnchorPosition.Before:
        // anchorIndex is the anchor's 1-based index minus one, so adding 1 gives the anchor's own
        // slot and the new controls go in ahead of it. For example, an anchor at Index 3 gives
        // anchorIndex 2 and insertion index 3.
        insertionIndex = anchorIndex.Value + 1;
        break;
      case AnchorPosition.After:
        // + 2 is the 1-based slot after the anchor, which puts the actions just after it.
        insertionIndex = anchorIndex.Value + 2;
        break;
      default:
        throw new InvalidOperationException("987236478923");
      }

      ActionManager.PopulateCommandBarWithActions(parentCommandBar, actions, insertionIndex);
      pi.Stop();
    }

    /// <summary>
    /// Parses the position, then resolves the anchor, which may change the position to Last. The
    /// base loader then checks the position and anchor against each other and may adjust both.
    /// </summary>
    private void ProcessInsert_IntoVsCommandBar_GetPositionAndAnchor([NotNull]string sInsertIntoGroupId, [NotNull]CommandBar parentCommandBar, [NotNull] XmlElement xmlInsert, [NotNull]ActionsXmlInfo info,
                                                        out AnchorPosition position, [CanBeNull] out int? anchorIndex) {
      // 1. Get position
      position = ProcessInsert_ParsePosition(xmlInsert, info);

      // 2. Get index
      ProcessInsert_IntoVsCommandBar_GetPositionAndAnchor_IndexInGroup(sInsertIntoGroupId, parentCommandBar, xmlInsert, info, ref position, out anchorIndex);

      // 3. Validate.
      base.ProcessInsert_GetPositionAndAnchor_ValidateAnchorAgainstPosition(sInsertIntoGroupId, xmlInsert, info, ref position, ref anchorIndex);
    }

    /// <summary>
    /// Resolves anchor-id in one of three ways: no anchor gives a null index, a "VS#" path uses the
    /// index the DTE helper reports, and any other value is treated as an action id whose control
    /// is looked up in parentCommandBar. When an anchor can't be resolved, the position falls back
    /// to Last.
    /// </summary>
    private void ProcessInsert_IntoVsCommandBar_GetPositionAndAnchor_IndexInGroup(string groupId, CommandBar parentCommandBar, XmlElement xmlInsert, ActionsXmlInfo info, ref AnchorPosition position, out int? anchorIndex) {
      var anchorId = xmlInsert.GetAttribute("anchor-id");

      if (string.IsNullOrEmpty(anchorId)) {
        anchorIndex = null;
        return;
      }
      if (anchorId.StartsWith("VS#")) {
        CommandBar commandBar;
        CommandBarButton commandBarButton;
        VsCommandHelpersTodo.TryFindVsMenuItem(anchorId, out commandBar, out commandBarButton, out anchorIndex, myDte);

        if (!anchorIndex.HasValue) {
          position = AnchorPosition.Last;

          // A VS anchor that can't be found is logged only in internal mode; an unknown action id
          // below is always logged.
          if (ProductConfigurationsEx.IsInternalMode(ProductConfigurations)) {
            var ex = new InvalidOperationException("(INTERNAL) Cannot insert actions because the anchoring command bar control defined by VS command bar path could not be found in the target command bar.");
            Logger.LogException(ex);
          }
        }

        return;
      }

      IUpdatableAction anchorAction;

      try {
        anchorAction = ActionManager.GetUpdatableAction(anchorId);
      } catch (Exception ex) {
        position = AnchorPosition.Last;
        anchorIndex = null;

        var ex2 = new InvalidOperationException("Cannot insert actions because the anchoring action does not exist.", ex);
        Logger.LogException(ex2);
        return;
      }

      var anchorControl = ActionManager.TryFindControlForAction(anchorAction, parentCommandBar);
      if (anchorControl == null) {
        position = AnchorPosition.Last;
        anchorIndex = null;
        if (ProductConfigurationsEx.IsInternalMode(ProductConfigurations)) {
          var ex = new InvalidOperationException("(INTERNAL) Cannot insert actions because the anchoring command bar control defined by Jet Action ID could not be found in the target command bar.");
          Logger.LogException(ex);
        }
      } else {
        // Converts the control's 1-based Index to the form the position switch expects.
        anchorIndex = anchorControl.Index - 1; // 1-based
      }
    }

    #endregion
  }
}
