/*
 * Bridges the product's action system to the Visual Studio command system. At startup it hooks
 * package command handlers that route the IDE's QueryStatus and Exec calls through a map from
 * Visual Studio command IDs to product action IDs. Commands whose ID maps to an action run that
 * action; other commands are answered by an action that overrides them, or are left to the IDE. As
 * actions and groups are created, changed or removed, it registers or removes named commands and
 * keeps buttons, popups and separators on the IDE's command bars in line with the groups'
 * contents. A re-entrancy guard, a flag set while an overridden command is re-run, and command-bar
 * caches shared across these paths keep the two systems from calling back into each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Application.DataContext;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Settings;
using JetBrains.ActionManagement;
using JetBrains.ActionManagement.ActionLoader;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Reflection;
using JetBrains.Threading;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.Extension;
using JetBrains.VsIntegration.Install;
using JetBrains.VsIntegration.Package;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.CompilerServices;
using MessageBox = JetBrains.Util.MessageBox;

namespace JetBrains.VsIntegration.ActionManagement {
  [ShellComponent]
  public partial class VsActionManager : ActionManager, IActionLoadClient {
    #region Constants
    internal const string MainMenuCommandBarName = "MenuBar";
    /// <summary>
    /// Put in front of a group popup's caption when an overridden IDE menu is kept visible, so the
    /// user can tell the inserted menu from the original one.
    /// </summary>
    internal const string OurInsertedCaptionPrefix = "Jet# "; // prefix for paranoid users to recognize inserted controls
    /// <summary>
    /// Tag set on every popup and button this manager inserts, marking them as its own among the
    /// IDE's controls.
    /// </summary>
    internal const string RESHARPER_CONTROL_TAG = "JetControlTag";
    internal const string VS_COMBO_COMMAND_SUFFIX = "_1";
    /// <summary>
    /// Action IDs with this prefix are aliases of existing IDE menus rather than product actions:
    /// no named command is registered for them, TryGetAction rejects them, and a group's command
    /// bar is looked up under this prefix plus the group ID.
    /// </summary>
    internal const string VS_MENU_PREFIX = "VS#";
    /// <summary>
    /// Splits an alias action ID; GetActionIndex takes the text after its last occurrence as the
    /// IDE command name.
    /// </summary>
    internal const char VS_MENU_SEPARATOR = '#';
    /// <summary>
    /// Attribute on an overriding action's XML element that chooses how much of the overridden
    /// command's status the override reports; CreateAction reads it.
    /// </summary>
    private const string ATTR_HANDLES_UPDATE = "handlesUpdate";
    internal const string VS_COMMAND_BAR_ATTR = "vsCommandBar";
    internal const string VS_TOOLBAR_ID = "VS#TOOLBARS";
    #endregion
    #region Implementation
    /// <summary>
    /// Scratch map handed by reference to the command-bar discovery helper; it is reset to null
    /// whenever the discovered-bars cache is cleared, so the two caches never outlive each other.
    /// </summary>
    OneToSetMap<string, CommandBar> myCacheTmpCommandBars;
    /// <summary>
    /// IDs of groups created with updatesActionsOnUpdate; UpdateAction passes membership in this
    /// set to the mnemonic helper.
    /// </summary>
    readonly JetHashSet<string> myActionGroupsThatUpdateActions = new JetHashSet<string>();
    /// <summary>
    /// Per-action display text that QueryStatus prefers over the presentation text; filled through
    /// SetCachedText.
    /// </summary>
    readonly Dictionary<string, string> myActionIDToCachedTextMap = new Dictionary<string, string>();
    /// <summary>
    /// Command bars found for each group, computed once on the first contents change and cleared
    /// when catalogues change or actions finish loading.
    /// </summary>
    readonly IDictionary<IActionGroup, IList<CommandBar>> myCacheDiscoveredCommandBarsByActionGroup = new Dictionary<IActionGroup, IList<CommandBar>>();
    VsActionManagerCommandSets myCommandSets;
    /// <summary>
    /// Maps an overridden IDE command to the action that overrides it and its status handling; the
    /// overridden-command paths consult only this map.
    /// </summary>
    readonly Dictionary<CommandID, VsOverridenCommandInfo> myCommandIDToOverridenActionIDMap = new Dictionary<CommandID, VsOverridenCommandInfo>();
    /// <summary>
    /// True only while ExecuteOverridenAction re-runs the original IDE command, so the override
    /// paths step aside instead of catching that command again.
    /// </summary>
    bool myIsExecutingOverridenAction;
    [Guard(Rgc.Invocation)]
    public readonly ISimpleSignal BeforeActionsUpdated = new SimpleSignal("BeforeActionsUpdated");
    /// <summary>
    /// Handlers attached to overriding actions, keyed by action ID; the Exec override path listens
    /// to their Executed event.
    /// </summary>
    readonly Dictionary<string, VsOverridenActionHandler> myOverridenActionHandlers = new Dictionary<string, VsOverridenActionHandler>();
    readonly IVsApplicationDescriptor myVsApplicationDescriptor;
    readonly VsPackageCommandTargetHandlers myVsPackageCommandTargetHandlers;
    readonly IOleCommandTarget myOleCommandTarget;
    readonly IVsCmdNameMapping myVsCmdNameMapping;
    readonly DTE myDte;
    [CanBeNull] readonly IVsProfferCommands3 myVsProfferCommands3;
    readonly IVsUIShell myIvsUiShell;
    readonly IVsRegisterPriorityCommandTarget myVsRegisterPriorityCommandTarget;
    readonly IVsCtoData myVsCtoData;
    readonly ProductConfigurations myProductConfigurations;
    readonly UIApplication myUiApplication;
    readonly HelpSystem myHelpSystem;
    readonly IThreading myInvocator;
    readonly PartsCatalogueSet myCatalogSet;
    readonly ISettingsStore mySettingsStore;
    readonly Install.VsPackageAssembly.VsPackageClassEmitter.PackageInfo myPackageInfo;

    /// <summary>
    /// Stores every service and then calls Init, which builds the command sets and registers the
    /// command handlers, so the manager is routing IDE commands as soon as construction ends.
    /// </summary>
    public VsActionManager(Lifetime lifetime, IVsApplicationDescriptor vsApplicationDescriptor, VsPackageCommandTargetHandlers vsPackageCommandTargetHandlers, VsUIHostCommandDispatcher oleCommandTarget, IVsCmdNameMapping vsCmdNameMapping, DTE dte, IVsProfferCommands3 vsProfferCommands3, IVsUIShell ivsUiShell, IVsRegisterPriorityCommandTarget vsRegisterPriorityCommandTarget, IVsCtoData vsCtoData, ProductConfigurations productConfigurations, UIApplication uiApplication, HelpSystem helpSystem, IShellLocks shellLocks, PartsCatalogueSet catalogSet, DataContexts dataContexts, IActivityTracking activityTracking, ISettingsStore settingsStore, Install.VsPackageAssembly.VsPackageClassEmitter.PackageInfo packageInfo)
      : base(lifetime, productConfigurations, dataContexts, shellLocks, activityTracking) {
      myVsApplicationDescriptor = vsApplicationDescriptor;
      myVsPackageCommandTargetHandlers = vsPackageCommandTargetHandlers;
      myOleCommandTarget = oleCommandTarget;
      myVsCmdNameMapping = vsCmdNameMapping;
      myDte = dte;
      myVsProfferCommands3 = vsProfferCommands3;
      myIvsUiShell = ivsUiShell;
      myVsRegisterPriorityCommandTarget = vsRegisterPriorityCommandTarget;
      myVsCtoData = vsCtoData;
      myProductConfigurations = productConfigurations;
      myUiApplication = uiApplication;
      myHelpSystem = helpSystem;
      myInvocator = shellLocks;
      myCatalogSet = catalogSet;
      mySettingsStore = settingsStore;
      myPackageInfo = packageInfo;
      Init();
    }

    /// <summary>
    /// Returns whether to replace Visual Studio menu command bars with our own, or simply to add our commands and
    /// command bars adjacent to the Visual Studio ones
    /// </summary>
    public bool ReplaceVSCommandsOption => mySettingsStore.GetValue((lifetime, contexts) => contexts.Empty, (UserInterfaceSettings s) => s.HideVsMenus);

    /// <summary>
    /// Set while action XML is loading, between the before-load and after-load callbacks for a
    /// whole collection of files.
    /// </summary>
    public bool IsActionManagerInitializing { get; set; }

    #region Last Executable Action
    /// <summary>
    /// Recorded by CoreExecuteAction only after the base execution returns, so an action that
    /// throws is not recorded.
    /// </summary>
    [CanBeNull]
    public IExecutableAction LastActionToExecute {
      get; set;
    }
    #endregion

    #region CommandSets
    /// <summary>
    /// Returns the command sets that hold associations of VS Command IDs to product action IDs
    /// </summary>
    [NotNull]
    public VsActionManagerCommandSets VsCommandSets {
      // Built in Init from the command-table data before any handler is registered; every lookup
      // between IDE command IDs and action IDs goes through it.
      get {
        return myCommandSets;
      }
    }
    #endregion
    #endregion

    #region IActionLoader Members: ActionCreate

    /// <summary>
    /// Creates the a non-VS action.
    /// </summary>
    /// <param name="actionId">The action ID.</param>
    /// <param name="presentation">The presentation.</param>
    /// <returns>The new <see cref="IExecutableAction"/></returns>
    [NotNull]
    public IExecutableAction CreateNonVsAction(string actionId, ActionPresentation presentation) {
      // Goes straight to the base creation, so none of the IDE command registration and override
      // bookkeeping in CreateAction happens.
      return base.CreateAction(actionId, presentation);
    }

    #region Registered Named Commands
    /// <summary>
    /// Executes the given action as though it were a overriden VS action.
    /// </summary>
    /// <param name="executableAction">The executable action.</param>
    /// <param name="VariantIn"></param>
    /// <param name="VariantOut"></param>
    /// <exception cref="ArgumentNullException">executableAction</exception>
    [Guard(Rgc.ReadAccess | Rgc.Reentrancy | Rgc.Invocation)]
    public void ExecuteOverridenAction([NotNull] IExecutableAction executableAction, [CanBeNull] object VariantIn, [CanBeNull] object VariantOut) {
      // Lets the IDE run the command that this action overrides. The flag makes the override
      // handlers return not-supported, so the IDE's own handler runs instead of this action being
      // re-entered. Failures are only logged, and the flag is cleared in every case.
      if (executableAction == null) throw new ArgumentNullException("executableAction");
      try {
        // Actions that override nothing leave the call without effect.
        CommandID overridenCommandID = VsCommandActionManager.TryGetOverriddenVsCommandID(executableAction);
        if (overridenCommandID != null) {
          myIsExecutingOverridenAction = true;
          ExecuteVsCommand(overridenCommandID, ref VariantIn, ref VariantOut);
        }
      } catch (Exception ex) {
        Logger.LogException(ex);
      } finally {
        myIsExecutingOverridenAction = false;
      }
    }

    /// <summary>
    /// Runs an IDE command through the host command target, marshalling the managed in and out
    /// values as native VARIANTs. Nothing happens unless the command reports both supported and
    /// enabled.
    /// </summary>
    public unsafe void ExecuteVsCommand([NotNull] CommandID commandid, ref object customIn, ref object customOut) {
      if (commandid == null) throw new ArgumentNullException("commandid");

      object oIn = customIn;
      object oOut = customOut;
      try {
        IOleCommandTarget dteOleCommandTarget = myOleCommandTarget;
        Guid cmdsetguid = commandid.Guid;
        // Asks for the status of this single command; the IDE fills cmdf with OLECMDF flags.
        OLECMD[] cmds = new[] {new OLECMD {cmdf = 0, cmdID = (uint)commandid.ID}};
        HResultsEx.AssertSucceeded(dteOleCommandTarget.QueryStatus(ref cmdsetguid, (uint)cmds.Length, cmds, IntPtr.Zero), "Could not query for command status.");
        var cmdf = (OLECMDF)cmds.Single().cmdf;
        // Example: a command that is supported but disabled has SUPPORTED without ENABLED, so the
        // method returns quietly and customOut keeps its value.
        if ((cmdf & OLECMDF.OLECMDF_ENABLED) == 0 || (cmdf & OLECMDF.OLECMDF_SUPPORTED) == 0) return;

        // A command was found - try to execute it.
        using (var lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance)) {
          // Stays zero when there is no input, so Exec then receives a null input pointer.
          var nativeInVariant = IntPtr.Zero;
          if (oIn != null) {
            lifetimeDefinition.Lifetime.AddBracket(() => nativeInVariant = Marshal.AllocCoTaskMem(WinDef.SizeOfVariant),
              () => Marshal.FreeCoTaskMem(nativeInVariant));
            lifetimeDefinition.Lifetime.AddBracket(() => Marshal.GetNativeVariantForObject(oIn, nativeInVariant),
              () => OleAut32Dll.VariantClear((void*)nativeInVariant));
          }
          var nativeOutVariant = IntPtr.Zero;
          // The output VARIANT is always allocated and initialised to empty, so a value can be
          // read back even from commands that return nothing.
          lifetimeDefinition.Lifetime.AddBracket(() => nativeOutVariant = Marshal.AllocCoTaskMem(WinDef.SizeOfVariant),
            () => Marshal.FreeCoTaskMem(nativeOutVariant));
          lifetimeDefinition.Lifetime.AddBracket(() => OleAut32Dll.VariantInit((void*)nativeOutVariant),
            () => OleAut32Dll.VariantClear((void*)nativeOutVariant));
          HResultsEx.AssertSucceeded(dteOleCommandTarget.Exec(ref cmdsetguid, (uint)commandid.ID, (uint)0, nativeInVariant, nativeOutVariant), "The command failed to execute.");
          oOut = Marshal.GetObjectForNativeVariant(nativeOutVariant);
        }
        // customOut changes only after a successful Exec.
        customOut = oOut;
      } catch (Exception ex) {
        var e = ex as COMException;
        // A COM failure with this particular HRESULT returns without logging; every other
        // exception is wrapped and logged, never rethrown.
        if (e != null && (e.ErrorCode == unchecked((int)0x80004005)))
        {
         return;
        }
        Exception nex = new InvalidOperationException(ex.Message, ex);
        Logger.LogException(nex);
      }
    }
    #endregion

    /// <summary>
    /// Returns null when no text has been cached for the action.
    /// </summary>
    public string GetCachedText(string actionID) {
      return myActionIDToCachedTextMap.TryGetValue(actionID);
    }

    [NotNull]
    public IEnumerable<CommandID> GetVsMenuIDsByActionGroupID([NotNull] string sActionGroupId) {
      if (sActionGroupId == null) throw new ArgumentNullException("sActionGroupId");
      // The group's own ID comes first, followed by the IDs of the containers it is merged into;
      // each is translated to its IDE command ID in that order.
      var actionIDs = new List<string>{sActionGroupId};
      actionIDs.AddRange(myMapMergedToContainer[sActionGroupId]);
      return actionIDs.Select(actionid => VsCommandSets.GetVsCommandIDByActionID(actionid));
    }
    #endregion

    #region ActionOleCommandTarget Members
    /// <summary>
    /// Executes the command
    /// </summary>
    /// <param name="commandid">The command id.</param>
    /// <param name="nCmdExecOpt">The n cmd exec opt.</param>
    /// <param name="vIn">The input VARIANT. If non-null the value of the variant is stored in a VARIANT and points to it.</param>
    /// <param name="vOut">The output VARIANT. If non-null an output VARIANT is allocated and zeroed and the pointer given</param>
    /// <returns></returns>
    public HResults OleCommandTargetExec([NotNull] CommandID commandid, OLECMDEXECOPT nCmdExecOpt, [CanBeNull] IntPtr vIn, [CanBeNull] IntPtr vOut, VsCommandHandlerStage stage) {
      // Entry point for IDE Exec calls at either stage. Preparing the context may move a
      // first-chance call for one of our commands onto package routing, and it throws if package
      // routing has no action ID.
      if (commandid == null) throw new ArgumentNullException("commandid");
      string actionid;
      OleCommandTargetPrepareContext(commandid, out actionid, ref stage);

      // If we're in Help mode for the command, then call to our help system.
      if (nCmdExecOpt == OLECMDEXECOPT.OLECMDEXECOPT_SHOWHELP) {
        // Help is shown only for our own commands; on the first-chance path help is refused so the
        // IDE handles it.
        if (stage == VsCommandHandlerStage.PackageRouting) {
          myHelpSystem.ShowHelp(actionid, HelpSystem.HelpKind.NamedAction);
          return HResults.S_OK;
        } else return HResults.OLECMDERR_E_NOTSUPPORTED;
      }

      // Check for action not disabled or hidden.
      HResults retval = HResults.OLECMDERR_E_NOTSUPPORTED;
      // The work runs inside the re-entrancy guard. If the guard refuses, retval stays
      // not-supported, and for our own commands an error box is posted for later rather than shown
      // during the IDE call.
      if (!myInvocator.ReentrancyGuard.TryExecute("OleCommandTargetExec", () => {
        if (stage == VsCommandHandlerStage.PackageRouting) {
          // Our own commands always answer S_OK once the action path has run, whether or not the
          // action was available.
          OleCommandTargetExec_Product(actionid, VsCommandSets.IsAuxiliaryCommand(commandid), vIn, vOut);
          retval = HResults.S_OK;
        } else retval = OleCommandTargetExec_Overridden(commandid);
      }) && stage == VsCommandHandlerStage.PackageRouting) {
        JetDispatcher.CurrentDispatcher.BeginInvoke("OleCommandTargetExec.Failed", () => MessageBox.ShowError("The action could not be executed. Another action is already running."));
      }
      return retval;
    }

    /// <summary>
    /// Drives a combo-box action through a ComboBoxData object placed in the data context. An
    /// auxiliary command returns the item list; a string input selects that item and executes the
    /// action; no string means the IDE is asking for the current text.
    /// </summary>
    public unsafe void OleCommandTargetExec_Product_ComboBox(bool isAuxiliaryCommand, [NotNull] IExecutableAction executableAction, IntPtr varIn, IntPtr varOut) {
      if (executableAction == null) throw new ArgumentNullException("executableAction");

      object oOut = null;
      var comboBoxData = new DataConstants.ComboBoxData();
      Lifetimes.Using(lifetime => {
        // The rule exposes comboBoxData under COMBO_BOX_DATA, so the action's Update or Execute
        // reads and writes this same object.
        IDataContext context = DataContexts.CreateOnActiveControl(lifetime, DataRules.AddRule("ActionManagerCommandProcessing", DataConstants.COMBO_BOX_DATA, comboBoxData));
        oOut = null;
        if (isAuxiliaryCommand) {
          executableAction.Update(context);
          oOut = comboBoxData.Items;
        } else {
          // A missing input pointer gives null and so takes the query branch below.
          var var = varIn != IntPtr.Zero ? Marshal.GetObjectForNativeVariant(varIn) : null;
          if (var is string) {
            comboBoxData.CurrentItem = (string)var;
            CoreExecuteAction(executableAction, context);
          } else {
            executableAction.Update(context);
            oOut = comboBoxData.CurrentItem;
          }
        }
      });
      // The result goes back only when there is one and the IDE passed an output VARIANT. That
      // VARIANT is cleared first so any value it held is released before being overwritten.
      if (oOut != null && varOut != IntPtr.Zero) {
        HResultsEx.AssertSucceeded(OleAut32Dll.VariantClear((void*)varOut), "Could not clear the OUT-param VARIANT.");
        Marshal.GetNativeVariantForObject(oOut, varOut);
      }
    }

    /// <summary>
    /// Fills the status of each queried command. A guard refusal, or any command that turns out
    /// unsupported, makes the whole call not-supported.
    /// </summary>
    public unsafe HResults OleCommandTargetQueryStatus(System.Guid guidCmdSet, OLECMD[] olecmds, OLECMDTEXT* pOleText, VsCommandHandlerStage stage) {
      bool isUnsupported = false;
      bool wasExecuted = myInvocator.ReentrancyGuard.TryExecute("Package.QueryStatus", () => {
        for (int i = 0; i < olecmds.Length; ++i) {
          try {
            var commandid = new CommandID(guidCmdSet, (int)olecmds[i].cmdID);
            string actionid;
            // The stage is copied per command, so promoting one command to package routing does
            // not affect the rest of the batch.
            VsCommandHandlerStage tmpStage = stage;
            OleCommandTargetPrepareContext(commandid, out actionid, ref tmpStage);
            if (tmpStage == VsCommandHandlerStage.PackageRouting) {
              // Status text is requested only for the first command, matching the single text
              // buffer the IDE passes in.
              olecmds[i].cmdf = (uint)OleCommandTargetQueryStatus_Product(actionid, i == 0 ? pOleText : null);
            } else {
              var flags = OleCommandTargetQueryStatus_Overridden(commandid, i == 0 ? pOleText : null);
              // A null from the override path means the IDE should answer for its own command, so
              // the loop stops and the whole call returns not-supported.
              if (flags == null) {
                isUnsupported = true;
                break;
              }
              olecmds[i].cmdf = (uint)flags;
            }
          } catch (Exception x) {
            // On failure, our own command is reported as supported and invisible, so it disappears
            // from menus rather than failing; a first-chance command becomes unsupported instead.
            Logger.LogException(x);
            if (stage == VsCommandHandlerStage.PackageRouting) {
              olecmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
            } else {
              olecmds[i].cmdf = 0;
              isUnsupported = true;
              break;
            }
          }
        }
      });
      // If any command turned out to be unsupported, return HResults.OLECMDERR_E_NOTSUPPORTED.
      if (isUnsupported) return HResults.OLECMDERR_E_NOTSUPPORTED;
      return wasExecuted ? HResults.S_OK : HResults.OLECMDERR_E_NOTSUPPORTED;
    }
    #endregion

    #region Private Helpers
    [NotNull]
    internal string GetProductCommandPrefix() {
      // Used as the first part of every registered named command, "<ProductName>_<suffix>".
      return myVsApplicationDescriptor.ProductName;
    }

    [CanBeNull]
    internal CommandBarControl TryFindControlForAction([NotNull] IUpdatableAction action, [NotNull] CommandBar parentCommandBar) {
      if (action == null) throw new ArgumentNullException("action");
      if (parentCommandBar == null) throw new ArgumentNullException("parentCommandBar");
      // An executable action is matched only by its action ID.
      if (action is IExecutableAction) return VsCommandHelpersTodo.TryFindReSharperCommandBarControlByActionId(parentCommandBar, action.Id, myDte, this);
      if (action is IActionGroup) {
        // If we find a command bar popup with a matching Parameter, we found an existing command bar that should be merged.
        var popup = VsCommandHelpersTodo.TryFindReSharperCommandBarControlByActionId(parentCommandBar, action.Id, myDte, this) as CommandBarPopup;
        // If no popup carries the group's ID, the popup is matched by caption instead, which finds
        // a menu that already has the group's text.
        if (popup != null) return popup;

        string actionText = action.Presentation.Text;
        if (actionText != null) {
          CommandBarControl commandBarControl;
          var enumerator = parentCommandBar.Controls.GetEnumerator();
          try {
            while (enumerator.MoveNext()) {
              commandBarControl = (CommandBarControl)enumerator.Current;
              popup = commandBarControl as CommandBarPopup;
              if (popup != null && popup.Caption == actionText) return popup;
            }
          } finally {
            // The command-bar enumerator is released when it is disposable, on every exit,
            // including the early return.
            var disposable = enumerator as IDisposable;
            if (disposable != null) disposable.Dispose();
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Actions the command sets mark as CTO get no runtime named command and no inserted button
    /// from this class.
    /// </summary>
    internal bool IsVsCtoAction( [NotNull] string actionID) => VsCommandSets.IsCtoAction(actionID);

    internal void SetCachedText(string actionID, string cachedText) {
      myActionIDToCachedTextMap[actionID] = cachedText;
    }
    #endregion

    #region Create/Remove Commands
    [NotNull]
    private CommandID AddVsCommand([NotNull] IExecutableAction action) {
      if (action == null) throw new ArgumentNullException("action");

      string id = VsCommandActionManager.TranslateActionIdToVsCommandAppIdSuffix(action.Id);
      string vsCanonicalCommandName = GetProductCommandPrefix() + "_" + id;
      string caption = action.Presentation != null ? action.Presentation.Text : null;
      // An action without text is captioned with its ID.
      if (caption == null) {
        caption = action.Id;
      }
      try {
        Guid packageGuid = myPackageInfo.PackageGuid;
        Guid commandSetGuid = VsCommandSets.DynamicCommandSetGuid;
        HResults hr = (HResults)myVsProfferCommands3.AddNamedCommand2(
          ref packageGuid,
          ref commandSetGuid,
          vsCanonicalCommandName,
          out var commandID,
          null,
          caption,
          action.Presentation.Description,
          null,
          0,
          0,
          0,
          0,
          null,
          0);
        // Any success code passes the assert, but only S_OK counts as new; other success results
        // are logged as not new.
        HResultsEx.Assert(hr, "Command registration was unsuccessful.");
        var wasNew = hr == HResults.S_OK;
        var result = new CommandID(commandSetGuid, (int)commandID);
        Logger.LogMessage("[VsActionManager] Added named VS Command {0} for action {1}, Command ID {2}, was new: {3}.",
          vsCanonicalCommandName, action.Id, result, wasNew.ToInvariantString());
        // From here on the action can be found from its IDE command ID, which the QueryStatus and
        // Exec routing relies on.
        VsCommandSets.RegisterRuntimeCommand(action.Id, result);
        return result;
      } catch (Exception e) {
        // Every failure is rethrown as one InvalidOperationException carrying the caption, so a
        // caller sees which action could not be registered.
        throw new InvalidOperationException(string.Format("Failed to create Visual Studio command for product action {0}. {1}", StringUtil.QuoteIfNeeded(caption), e.Message),e);
      }
    }
    #endregion

    #region Insert Commands
    /// <exception cref="ArgumentNullException">group</exception>
    [CanBeNull]
    [Localizable(false)]
    private CommandBar InsertActionGroup([NotNull] IActionGroup group, [CanBeNull] CommandBar parentCommandBar, ref int position, bool afterSeparator) {
      {
        // Finds or creates the command bar for a group, inside parentCommandBar or as a toolbar
        // when there is no parent. For an override it also takes the overridden control's position
        // and hides or shows that control. Returns null on failure.
        if (group == null) throw new ArgumentNullException("group");
        CommandBar groupCommandBar = null;
        CommandBarPopup groupPopup = null;
        string groupCaption = group.Presentation.Text;

        try {
          var overridenActionID = group.OverridenAction;
          // A group that overrides an IDE control is placed at that control's index. Depending on
          // the setting, the original is hidden or kept visible next to a prefixed copy.
          if (!string.IsNullOrEmpty(overridenActionID)) {
            if (parentCommandBar == null) throw new ArgumentNullException("parentCommandBar", "An overridden action must have a parent commandbar.");

            VsCommandHelpersTodo.TryGetVsCommandBarControlByName(parentCommandBar, overridenActionID, out var cbControl, out _, myDte);
            if (cbControl != null) {
              position = cbControl.Index;
              try {
                if (ReplaceVSCommandsOption) {
                  cbControl.Visible = false;
                } else {
                  groupCaption = OurInsertedCaptionPrefix + groupCaption;
                  cbControl.Visible = true;
                }
              } catch (Exception x) {
                Logger.LogExceptionSilently(x);
              }
            }
          }

          CommandBarPopup menu = null;
          if (parentCommandBar != null) {
            try {
              // Looks for a popup captioned with the group text that can be reused; the lookup may
              // throw when the caption is absent, and that is logged silently.
              menu = parentCommandBar.Controls[group.Presentation.Text] as CommandBarPopup;
            } catch (Exception x) {
              Logger.LogExceptionSilently(x);
            }
          }
          if (menu != null) groupCommandBar = menu.CommandBar;
          else if (parentCommandBar == null) {
            // With no parent, the group stands for an existing IDE menu, looked up under the menu
            // alias prefix.
            VsCommandHelpersTodo.TryFindVsMenuItem(VS_MENU_PREFIX+group.Id, out groupCommandBar, out _, out _, myDte);
          }
          if (groupCommandBar == null) {
            try {
              // A new bar is created as a toolbar when there is no parent, otherwise as a submenu
              // at the given position.
              groupCommandBar = (CommandBar)myDte.Commands.AddCommandBar(group.Id, parentCommandBar == null ? vsCommandBarType.vsCommandBarTypeToolbar : vsCommandBarType.vsCommandBarTypeMenu, parentCommandBar, position);
            } catch (Exception) {
              MessageBox.ShowError($"Failed to insert a menu '{group.Id}' into Visual Studio. Please try to disable the add-in, Reset All Settings (Tools | Import and Export Settings) and then enable the add-in again");
            }
          }
          // The visible popup of a submenu is the bar's parent control; tagging and captioning it
          // marks the menu as inserted here.
          if (groupCommandBar != null) groupPopup = groupCommandBar.Parent as CommandBarPopup;
          if (groupPopup != null) {
            groupPopup.Tag = RESHARPER_CONTROL_TAG;
            groupPopup.Caption = groupCaption;
          }
        } catch (Exception e) {
          // Any failure in the steps above is logged and gives null, which the callers treat as a
          // group with nothing to fill.
          Logger.LogException($"Failed to insert Group {group.Id} to {(parentCommandBar == null ? "<NULL>" : parentCommandBar.Name)}", e);
          return null;
        }
        if (groupCommandBar != null) {
          groupCommandBar.Enabled = true;
          // BeginGroup draws a separator before the popup, standing in for the separator that
          // preceded the group.
          if (afterSeparator) {
            if (groupPopup != null) groupPopup.BeginGroup = true;
          }
        }
        return groupCommandBar;
      }
    }

    /// <exception cref="ArgumentNullException">action</exception>
    private void InsertExecutableAction([NotNull] IExecutableAction action, [NotNull] CommandBar parentCommandBar, ref int position, bool afterSeparator) {
      // Puts the action's button into parentCommandBar at position, removing any earlier button
      // for the same command first. position may be decremented because of that removal.
      if (action == null) throw new ArgumentNullException("action");
      if (parentCommandBar == null) throw new ArgumentNullException("parentCommandBar");

      CommandID vsCommandId = VsCommandSets.GetVsCommandIDByActionID(action.Id);
      // The command ID is looked up first; CTO actions then leave without inserting anything.
      if (VsCommandSets.IsCtoAction(action.Id)) return;
      Command vsCommand = VsCommandHelpers.GetVsCommandAutomationObject(vsCommandId, myDte);

      // This removes any existing button for the command.
      CommandBarControl existingControl = null;
      try {
        VsCommandHelpersTodo.TryGetVsCommandBarControlByCommandID(parentCommandBar, vsCommandId, out existingControl, out var _, myDte);
        existingControl = existingControl as CommandBarButton;
        if (existingControl != null) {
          // Index and position are both one-based here. When the deleted
          // button sat before the insertion point, everything after it shifts left by one, so
          // position is decremented to keep the new button at the intended slot.
          bool isControlBeforeInsertion = existingControl.Index < position;
          existingControl.Delete();
          if (isControlBeforeInsertion) position--;
          existingControl = null;
        }
      } catch (Exception x) {
        Logger.LogExceptionSilently(x);
      }

      try {
        // For actions that are overrides, show or hide the overridden VS control depending on the option
        CommandID overridenVsCommandID = VsCommandActionManager.TryGetOverriddenVsCommandID(action);
        if (overridenVsCommandID != null) {
          VsCommandHelpersTodo.TryGetVsCommandBarControlByCommandID(parentCommandBar, overridenVsCommandID, out var vsControl, out var _, myDte);
          if (vsControl != null) {
            try {
              vsControl.Visible = !ReplaceVSCommandsOption; // Hide by default - only show if the option is not selected
            } catch (Exception x) {
              Logger.LogException(x);
            }
          }
        }
        // If this throws, the failure and the bar's existing controls are logged, and the action
        // simply has no button.
        existingControl = VsCommandHelpers.GetOrCreateChildControl(parentCommandBar, vsCommand, position, myDte);
        existingControl.Tag = RESHARPER_CONTROL_TAG;
        if (afterSeparator) existingControl.BeginGroup = true;
      } catch (Exception x) {
        Logger.LogMessage(LoggingLevel.VERBOSE, "Failed to create button for action '{0}'", action.Id);
        foreach (var existing in parentCommandBar.Controls) { Logger.LogMessage("existing command: {0}", existing); }
        Logger.LogException(x);
      }
      // existingControl is null here when the delete above succeeded and the creation failed, so
      // only a created button is enabled.
      if (existingControl != null) {
        existingControl.Enabled = true;
      }
    }
    #endregion

    #region ActionOleCommandTarget Helpers
    /// <summary>
    /// Runs the overriding action in place of the IDE command. Not-supported hands the command back
    /// to the IDE: during ExecuteOverridenAction, for commands that are not overridden, for
    /// unavailable actions, and when the override's handler raised Executed.
    /// </summary>
    private HResults OleCommandTargetExec_Overridden(CommandID commandid) {
      if (myIsExecutingOverridenAction) return HResults.OLECMDERR_E_NOTSUPPORTED;
      if (myCommandIDToOverridenActionIDMap.TryGetValue(commandid, out var overridenInfo)) {
        myOverridenActionHandlers.TryGetValue(overridenInfo.OverridingActionID, out var overridenActionHandler);

        bool isDefaultHandlerExecuted = false;
        // The handler is subscribed only for this call and unsubscribed in the finally block, so a
        // later run does not see an earlier run's flag.
        Action defaultHandlerExecuted = () => isDefaultHandlerExecuted = true;
        if (overridenActionHandler != null) overridenActionHandler.Executed += defaultHandlerExecuted;
        try {
          if (ExecuteActionIfAvailable(GetExecutableAction(overridenInfo.OverridingActionID)))
            return isDefaultHandlerExecuted ? HResults.OLECMDERR_E_NOTSUPPORTED : HResults.S_OK;
        } finally {
          if (overridenActionHandler != null) overridenActionHandler.Executed -= defaultHandlerExecuted;
        }
      }
      return HResults.OLECMDERR_E_NOTSUPPORTED;
    }

    /// <summary>
    /// Executes the named product action if it is available
    /// </summary>
    /// <param name="actionid"></param>
    /// <param name="vIn">For a combo box executable, this is a BSTR of the combo box text.</param>
    /// <param name="vOut">For a combo box executable, this is a SAFEARRAY of BSTRs of the combo box items.</param>
    [Guard(Rgc.Invocation)]
    private void OleCommandTargetExec_Product([NotNull] string actionid, bool isAuxiliaryCommand, IntPtr vIn, IntPtr vOut) {
      if (actionid == null) throw new ArgumentNullException("actionid");
      IExecutableAction action = GetExecutableAction(actionid);
      // Combo-box actions go through the VARIANT-based path; every other action is just executed
      // if available.
      if (IsActionComboBox(actionid)) OleCommandTargetExec_Product_ComboBox(isAuxiliaryCommand, action, vIn, vOut);
      else ExecuteActionIfAvailable(action);
    }

    /// <summary>
    /// The status of one of our commands: the action is updated, its availability gives ENABLED and its presentation
    /// INVISIBLE and the text (the cached one with its mnemonic first) that goes to the IDE when it asks for it.
    /// </summary>
    private unsafe OLECMDF OleCommandTargetQueryStatus_Product([NotNull] string actionid, OLECMDTEXT* pOleText) {
      // Every path returns SUPPORTED, so a command of ours is never reported unknown to the IDE.
      if (actionid == null) throw new ArgumentNullException("actionid");
      var action = TryGetAction(actionid) as IUpdatableAction;
      // A command of ours whose action is gone stays known to the IDE but is not shown.
      if (action == null) return OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE;

      OLECMDF flags = OLECMDF.OLECMDF_SUPPORTED;
      // Example: an available but hidden action gives SUPPORTED|ENABLED|INVISIBLE.
      if (UpdateAction(action)) flags |= OLECMDF.OLECMDF_ENABLED;
      ActionPresentation presentation = action.Presentation;
      if (!presentation.Visible) flags |= OLECMDF.OLECMDF_INVISIBLE;
      string text = GetCachedText(actionid) ?? presentation.Text;
      if (pOleText != null && text != null) OleCmdText.SetText(pOleText, text);
      return flags;
    }

    /// <summary>
    /// The status of a VS command that one of our actions overrides, as much of it as the override's handlesUpdate asks
    /// for: none (NONE); enabled without updating the action, which decides when run (LIGHT); enabled while the updated
    /// action is available, with its text (FULL); hidden while the updated action is not visible (VISIBILITY).
    /// Null when the override does not answer (also while <see cref="ExecuteOverridenAction"/> runs the original
    /// command, or when the action is gone), so that the IDE answers for its own command.
    /// </summary>
    private unsafe OLECMDF? OleCommandTargetQueryStatus_Overridden([NotNull] CommandID commandid, OLECMDTEXT* pOleText) {
      // The checks run in order, and each returns null so the IDE keeps control of the command.
      if (myIsExecutingOverridenAction) return null;
      if (!myCommandIDToOverridenActionIDMap.TryGetValue(commandid, out var overridenInfo)) return null;
      if (overridenInfo.HandlesQueryStatus == VsOverridenCommandInfo.QueryStatusHandling.NONE) return null;
      var action = TryGetAction(overridenInfo.OverridingActionID) as IExecutableAction;
      if (action == null) return null;

      switch (overridenInfo.HandlesQueryStatus) {
      case VsOverridenCommandInfo.QueryStatusHandling.LIGHT:
        return OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED;
      case VsOverridenCommandInfo.QueryStatusHandling.FULL:
        // In FULL mode an unavailable action leaves the status to the IDE rather than disabling
        // the command.
        if (!UpdateAction(action)) return null;
        if (pOleText != null && action.Presentation.Text != null) OleCmdText.SetText(pOleText, action.Presentation.Text);
        return OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED;
      case VsOverridenCommandInfo.QueryStatusHandling.VISIBILITY:
        UpdateAction(action);
        if (!action.Presentation.Visible) return OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE;
        // A visible action in VISIBILITY mode leaves the rest of the status to the IDE.
        return null;
      default:
        return null;
      }
    }

    /// <summary>
    /// Resolves the action ID for a command and chooses the stage. A first-chance call for a mapped
    /// command that is not a CTO command is moved to package routing, so our own runtime commands
    /// are handled as ours even on the priority path.
    /// </summary>
    private void OleCommandTargetPrepareContext([NotNull] CommandID commandid, out string actionid, ref VsCommandHandlerStage stage) {
      if (commandid == null) throw new ArgumentNullException("commandid");
      VsActionManagerCommandSets commands = VsCommandSets;
      actionid = commands.TryGetActionIDByVsCommandID(commandid);
      if (actionid != null && stage == VsCommandHandlerStage.FirstChance && !commands.IsCtoVsCommand(commandid)) {
        stage = VsCommandHandlerStage.PackageRouting;
      }
      // Package routing always needs an action ID; any later code that reads actionid relies on
      // this check.
      if (stage == VsCommandHandlerStage.PackageRouting && actionid == null) {
        throw new InvalidOperationException("Unexpected state. We're executing thru package routing, but do not have any action ID.");
      }
    }

    public enum VsCommandHandlerStage {
      PackageRouting,
      FirstChance
    }
    #endregion

    #region Action Group/Contents change handling
    /// <summary>
    /// Mirrors a change in a group's contents onto every command bar that shows the group,
    /// inserting the added items and adjusting separators for the removed ones.
    /// </summary>
    private void OnGroupContentsChanged(IActionGroup group, IActionBase[] oldContents, IActionBase[] addedActions, IActionBase[] removedActions) {
      bool isGroupPrecompiled = IsVsCtoAction(group.Id);
      // For a non-CTO group every item passes the filter. For a CTO group, CTO items and
      // separators are filtered out, leaving only items that need runtime placement.
      Func<IActionBase, bool> excludingPresetnationalElements = act
        => !isGroupPrecompiled
          || !(act is IUpdatableAction && IsVsCtoAction(((IUpdatableAction)act).Id))
          && !(act is ISeparator);
      var addedNonPresentationActions = addedActions.Where(excludingPresetnationalElements).ToList();
      var removedNonPresentationActions = removedActions.Where(excludingPresetnationalElements).ToList();
      // A CTO group whose change touched only filtered items needs no command-bar work.
      if (isGroupPrecompiled && addedNonPresentationActions.IsEmpty() && removedNonPresentationActions.IsEmpty()) return;

      // Discovery runs once per group and is cached; the cache is cleared when catalogues change
      // or loading ends.
      var commandBars = myCacheDiscoveredCommandBarsByActionGroup.GetOrCreateValue(group, grp => VsCommandHelpersTodo.GetCommandBarsByActionGroup(grp, ref myCacheTmpCommandBars, myDte));
      if (commandBars == null || commandBars.IsEmpty()) return;

      foreach (var commandBar in commandBars) {
        foreach (var action in addedNonPresentationActions) ProcessActionInsertion(action, group, commandBar);
        foreach (var action in removedNonPresentationActions) ProcessActionRemoval(commandBar, action, oldContents);
      }
    }

    /// <summary>
    /// Inserts items in order from positionOneBased. A separator only sets BeginGroup on the next
    /// item and takes no slot. Example: [A, separator, B] from 1 puts A at 1 and B at 2 with a
    /// separator drawn before it.
    /// </summary>
    internal void PopulateCommandBarWithActions(CommandBar commandBar, ICollection<IActionBase> actions, int positionOneBased) {
      bool afterSeparator = false;
      int position = positionOneBased;
      foreach (var action in actions) {
        if (action is ISeparator) {
          afterSeparator = true;
        } else {
          ProcessActionInsertion(action, commandBar, ref position, afterSeparator);
          // position has already been adjusted by the insertion (decremented for a removed
          // duplicate, or moved to an overridden control's index), so the next item goes right
          // after it.
          ++position;
          afterSeparator = false;
        }
      }
    }

    /// <summary>
    /// Places one item that was added to parentGroup, working out its slot from the neighbours
    /// already on the bar. A group is inserted and then filled recursively, item by item.
    /// </summary>
    private void ProcessActionInsertion(IActionBase action, IActionGroup parentGroup, [NotNull] CommandBar parentCommandBar) {
      if (parentCommandBar == null) throw new ArgumentNullException("parentCommandBar");
      if (action is IUpdatableAction) {
        int position = GetPositionByAction((IUpdatableAction)action, parentGroup, parentCommandBar, out var afterSeparator);
        if (action is IActionGroup) {
          var group = (IActionGroup)action;
          var groupCommandBar = InsertActionGroup(group, parentCommandBar, ref position, afterSeparator);
          if (groupCommandBar == null) {
            Logger.LogError("Failed to insert command bar for {0}", ((IUpdatableAction)group).Id);
          } else {
            foreach (var subAction in group.Actions) ProcessActionInsertion(subAction, group, groupCommandBar);
          }
        } else if (action is IExecutableAction) {
          InsertExecutableAction((IExecutableAction)action, parentCommandBar, ref position, afterSeparator);
        } else Logger.LogError("Unknown action type {0}", action);
      } else if (action is ISeparator) {
        // For separators, the separate will be rendered before the next available action after it, unless that action
        // is not controlled by VsManager
        var actions = parentGroup.Actions;
        // Only the item right after the separator gets BeginGroup; if that item has no control
        // yet, the separator is not drawn.
        int separatorIndex = actions.IndexOf(action);
        var nextAction = actions.Count - 1 > separatorIndex ? actions[separatorIndex + 1] as IUpdatableAction : null;
        if (nextAction != null) {
          CommandBarControl nextControl = TryFindControlForAction(nextAction, parentCommandBar);
          if (nextControl != null) nextControl.BeginGroup = true;
        }
      } else Logger.Fail("Unknown action kind: {0} of type {1}", action, action.GetType());
    }

    /// <summary>
    /// The variant used for whole-bar population: the caller supplies the slot and the separator
    /// flag, and a nested group is refilled from its first position.
    /// </summary>
    private void ProcessActionInsertion(IActionBase action, CommandBar parentCommandBar, ref int position, bool afterSeparator) {
      if (action is IUpdatableAction) {
        if (action is IActionGroup) {
          var group = (IActionGroup)action;
          var groupCommandBar = InsertActionGroup(group, parentCommandBar, ref position, afterSeparator);
          // A group whose bar could not be made is skipped along with all of its items.
          if (groupCommandBar == null) {
            return;
          }
          PopulateCommandBarWithActions(groupCommandBar, group.Actions, 1);
        } else if (action is IExecutableAction) {
          InsertExecutableAction((IExecutableAction)action, parentCommandBar, ref position, afterSeparator);
        } else Logger.LogError("Unknown action type {0}", action);
      } else Logger.Fail("Action should be updatable");
    }

    /// <summary>
    /// Repairs separators after an item leaves the group, using the contents before the change.
    /// Example: removing B from [A, separator, B, C] gives C BeginGroup so the separator survives;
    /// removing the separator from [A, separator, B] clears it on B.
    /// </summary>
    private void ProcessActionRemoval(CommandBar commandBar, IActionBase action, IActionBase[] oldContents) {
      int index = Array.IndexOf(oldContents, action);
      // Nothing is done for the last item, or when the following item is a separator or has no
      // control on this bar.
      if (index < oldContents.Length - 1) {
        var nextAction = oldContents[index + 1] as IUpdatableAction;
        if (nextAction != null) {
          var nextControl = TryFindControlForAction(nextAction, commandBar);
          if (nextControl == null) return;
          if (action is ISeparator) nextControl.BeginGroup = false;
          else if (index > 0) {
            // action is either an action or a group. The action may be visible (when replacing VS commands was turned off),
            // so we need to explicit check for a separator
            var prevAction = oldContents[index - 1];
            if (prevAction is ISeparator) nextControl.BeginGroup = true;
          }
        }
      }
    }

    /// <summary>
    /// Returns the one-based slot for an action. It goes after the control of the nearest preceding
    /// non-separator item; without one, it takes the control of the next updatable item, and
    /// otherwise falls back to 1. afterSeparator reports whether separators lie directly before the
    /// action.
    /// </summary>
    private int GetPositionByAction(IUpdatableAction action, IActionGroup parentGroup, CommandBar parentCommandBar, out bool afterSeparator) {
      afterSeparator = false;
      // Without a parent bar the group is a toplevel toolbar, so the slot is 1.
      if (parentCommandBar == null) return 1;
      var actions = parentGroup.Actions;
      int index = actions.IndexOf(action);
      CommandBarControl control = null;
      int i = index + 1;
      // from out element to the end of the group
      while (i < actions.Count) {
        // Only the first updatable item after the action is tried; if it has no control, later
        // items are not searched.
        if (actions[i++] is IUpdatableAction nextAction) {
          control = TryFindControlForAction(nextAction, parentCommandBar);
          break;
        }
      }
      IActionBase prevAction;
      while (true) {
        // from our element to the beginning of the group
        if (index == 0) {
          // Example: in [separator, B] inserting B ends here with afterSeparator true and takes
          // the next control's index, or 1.
          return control != null ? control.Index : 1;
        }
        prevAction = actions[index - 1];
        if (prevAction is ISeparator) {
          afterSeparator = true;
          index--;
        } else {
          break;
        }
      }

      var controlFound = TryFindControlForAction((IUpdatableAction)prevAction, parentCommandBar);
      // When the predecessor has no control in this bar, the fallback position is used.
      return controlFound != null ? controlFound.Index + 1 : (control != null ? control.Index : 1);
    }
    #endregion

    #region Overrides

    /// <summary>
    /// Creates an action.
    /// </summary>
    /// <param name="actionId">The id of the action.</param>
    /// <param name="defaultPresentation">The presentation to use if no other presentation was configured for this action's default presentation.</param>
    /// <param name="overridenActionID">The overridden ID</param>
    /// <param name="actionElement">The action element in the actions xml that's the source of this action</param>
    /// <param name="actionsxmlinfo">Information of the actions xml that's the source of this action</param>
    public override IExecutableAction CreateAction([NotNull] string actionId, [NotNull] ActionPresentation defaultPresentation, [CanBeNull] string overridenActionID, [CanBeNull] XmlElement actionElement, [CanBeNull] ActionsXmlInfo actionsxmlinfo) {
      // Apart from the base creation, it attaches an Executed-tracking handler to overriding
      // actions, requires product actions to be in the command table, registers runtime named
      // commands and records which IDE command the action overrides.
      IExecutableAction action = base.CreateAction(actionId, defaultPresentation, overridenActionID, actionElement, actionsxmlinfo);
      if (!string.IsNullOrEmpty(action.OverridenAction)) {
        var actionHandler = new VsOverridenActionHandler();
        action.AddHandler(myLifetime, actionHandler);
        // Dictionary.Add throws if a second overriding action uses the same ID.
        myOverridenActionHandlers.Add(action.Id, actionHandler);
      }

      bool isPreDefinedInCto = IsVsCtoAction(action.Id);
      // Product actions must be predefined in the command table; only actions from non-product XML
      // can get runtime commands.
      if (!isPreDefinedInCto && actionsxmlinfo != null && actionsxmlinfo.IsProduct) {
        throw new InvalidOperationException(
          $"The product action {StringUtil.QuoteIfNeeded(actionId)} is missing from the CTO VS Commands list.");
      }
      // Menu aliases and predefined actions already have IDE commands, so only the remaining
      // actions are registered here.
      if (!actionId.StartsWith(VS_MENU_PREFIX) && !isPreDefinedInCto) AddVsCommand(action);

      if (!StringUtil.IsEmpty(action.OverridenAction)) {
        CommandID overridingCommandId;
        try {
          overridingCommandId = VsCommandIDConverter.ConvertFromInvariantString(action.OverridenAction);
        } catch (Exception ex) {
          throw new InvalidOperationException(
            $"Cannot override the action {StringUtil.QuoteIfNeeded(action.OverridenAction)} because its ID is of an invalid format. {ex.Message}", ex);
        }

        var handlesUpdate = actionElement.GetAttribute(ATTR_HANDLES_UPDATE);
        VsOverridenCommandInfo.QueryStatusHandling queryStatusHandling;
        // Example: handlesUpdate="full" gives FULL, so the override's availability enables the IDE
        // command and its text is shown. A missing attribute gives NONE quietly; an unrecognised
        // value gives NONE and an error.
        if ("light" == handlesUpdate) queryStatusHandling = VsOverridenCommandInfo.QueryStatusHandling.LIGHT;
        else if ("full" == handlesUpdate) queryStatusHandling = VsOverridenCommandInfo.QueryStatusHandling.FULL;
        else if ("visibility" == handlesUpdate) queryStatusHandling = VsOverridenCommandInfo.QueryStatusHandling.VISIBILITY;
        else {
          if (!string.IsNullOrEmpty(handlesUpdate)) Logger.LogError("Unknown value {0} of {1} in element {2}", handlesUpdate, ATTR_HANDLES_UPDATE, actionElement.OuterXml);
          queryStatusHandling = VsOverridenCommandInfo.QueryStatusHandling.NONE;
        }
        // Indexing rather than Add means a later override of the same IDE command replaces the
        // earlier one.
        myCommandIDToOverridenActionIDMap[overridingCommandId] = new VsOverridenCommandInfo(action.Id, queryStatusHandling);
      }
      return action;
    }

    public override IActionGroup CreateActionGroup(string actionId, ActionPresentation defaultPresentation, bool isShared, bool updatesActionsOnUpdate, string overridenActionId) {
      var group = base.CreateActionGroup(actionId, defaultPresentation, isShared, updatesActionsOnUpdate, overridenActionId);
      // Each group reports content changes here, which keeps the IDE command bars in step after
      // the bars have been built.
      group.ContentsChanged += OnGroupContentsChanged;
      if (updatesActionsOnUpdate) myActionGroupsThatUpdateActions.Add(actionId);
      return group;
    }

    public override IActionWithGroup CreateActionWithGroup(string actionId, ActionPresentation defaultPresentation, string overridenActionId) {
      var actionWithGroup = base.CreateActionWithGroup(actionId, defaultPresentation, overridenActionId);
      actionWithGroup.ContentsChanged += OnGroupContentsChanged;
      return actionWithGroup;
    }

    public override bool ExecuteShortcut(Keys shortcut, bool bIncludeHostActions) {
      if (!bIncludeHostActions) return base.ExecuteShortcut(shortcut, bIncludeHostActions);
      // Host shortcuts are replayed as a key-down on the main window and sent to the shell's
      // accelerator translation; only S_OK counts as handled.
      var msg = new Microsoft.VisualStudio.OLE.Interop.MSG {message = (uint)WindowsMessages.WM_KEYDOWN, hwnd = myUiApplication.MainWindow.Handle, wParam = (IntPtr)(int)shortcut};
      return myIvsUiShell.TranslateAcceleratorAsACmd(new[] { msg }) == (int)HResults.S_OK;
    }

    public override string GetLocationInMainMenu(IExecutableAction action) => "";

    public override void RemoveAction(IUpdatableAction action) {
      var localAction = action;
      if (localAction == null) throw new ArgumentNullException("action");
      // The base removal comes first. CTO actions then keep their IDE command, while other
      // executable actions lose their named command and their ID mapping.
      base.RemoveAction(localAction);
      if (!string.IsNullOrEmpty(localAction.OverridenAction)) myOverridenActionHandlers.Remove(localAction.Id);
      if (IsVsCtoAction(localAction.Id)) return;

      if (localAction is IExecutableAction) {
        CommandID vsCommandID = VsCommandSets.GetVsCommandIDByActionID(localAction.Id);
        string vsSimpleCommandName = VsCommandActionManager.TranslateActionIdToVsCommandAppIdSuffix(localAction.Id);
        string vsCanonicalCommandName = GetProductCommandPrefix() + "_" + vsSimpleCommandName;
        IVsProfferCommands3 profferCommands = myVsProfferCommands3;
        Action FDoDelete = () => HResultsEx.AssertSucceeded(profferCommands.RemoveNamedCommand(vsCanonicalCommandName));
        // A failed removal of the named command is caught and logged, so the ID mapping is still
        // revoked.
        Logger.Catch("Could not delete the Visual Studio named command.", () => Logger.Annotate(FDoDelete, (Exception ex) => { }));
        VsCommandSets.RevokeRuntimeCommand(localAction.Id);
      }
      if (localAction is IActionGroup) {
        var exception = new CompoundException();
        // Every command bar, nested ones included, is searched, and each bar named after the group
        // is deleted. Failures are collected and logged only in internal mode.
        IEnumerable<CommandBar> barsToRemove = myDte.CommandBars().OfType<CommandBar>().SelectMany((Func<CommandBar, IEnumerable<CommandBar>>)(bar => VsCommandHelpers.EnumDescendantCommandBars(bar, exception)));
        var actionBarsToRemove = barsToRemove.Where(bar => bar.Name == localAction.Id).ToList();
        foreach (var barToRemove in actionBarsToRemove) {
          try {
            barToRemove.Delete();
          } catch (Exception exception2) {
            exception.Exceptions.Add(exception2);
          }
        }
        if (myProductConfigurations.IsInternalMode()) Logger.LogException(exception);
      }
    }

    public override IActionBase TryGetAction(string actionId) {
      if (actionId == null) throw new ArgumentNullException("actionId");
      // Aliases of IDE menus are not product actions, so asking for one throws instead of
      // returning null.
      if (actionId.StartsWith(VS_MENU_PREFIX)) {
        throw new InvalidOperationException("A Visual Studio Command Alias is not a valid Product Action ID to query for.");
      }
      return base.TryGetAction(actionId);
    }
    public override bool UpdateAction(IUpdatableAction action, IDataContext dataContext = null) {
      var result = base.UpdateAction(action, dataContext);
      var group = action as IActionGroup;
      // Mnemonics are recomputed after every group update, passing whether the group updates its
      // actions when it updates.
      if (group != null) VsActionManagerMnemonicHelper.UpdateMnemonics(this, group, myActionGroupsThatUpdateActions.Contains(group.Id));
      return result;
    }
    protected override void CoreExecuteAction(IExecutableAction action, IDataContext context) {
      base.CoreExecuteAction(action, context);
      LastActionToExecute = action;
    }

    /// <exception cref="ArgumentNullException"><c>actionGroup</c> or <c>action</c> is <see langword="null" />.</exception>
    public override int GetActionIndex(IActionGroup actionGroup, IActionBase action) {
      // If the base index is -1 for an IDE menu alias, the item's position is read from the IDE
      // menu itself. Example: an item ID "VS#Edit#Copy" yields the command name "Copy".
      int index = base.GetActionIndex(actionGroup, action);
      if (index != -1) return index;
      if (actionGroup.Id.StartsWith(VS_MENU_PREFIX))
      {
        if (action is IUpdatableAction actionAsUpdatableAction)
        {
          VsCommandHelpersTodo.TryFindVsMenuItem(actionGroup.Id, out var groupCommandBar, out _, out _, myDte);
          if (groupCommandBar != null)
          {
            string actionID = actionAsUpdatableAction.Id;
            int menuItemSeparatorIndex = actionID.LastIndexOf(VS_MENU_SEPARATOR);
            if (menuItemSeparatorIndex >= 0)
            {
              string commandName = actionID.Substring(menuItemSeparatorIndex + 1);
              VsCommandHelpersTodo.TryGetVsCommandBarControlByName(groupCommandBar, commandName, out _, out var indexInBar, myDte);
              return indexInBar ?? -1;
            }
          }
        }
      }
      return -1;
    }
    #endregion

    #region Init
    /// <summary>
    /// Command sets must exist before the handlers below are registered, since every handler
    /// resolves commands through them. All registrations end with the manager's lifetime.
    /// </summary>
    protected unsafe void Init() {
      Logger.LogMessage(LoggingLevel.VERBOSE, "VSActionManager::Init");
      myCommandSets = new VsActionManagerCommandSets(myVsCtoData);
      // Package handlers always enter at the package-routing stage.
      myVsPackageCommandTargetHandlers.ExecHandlers.Add(myLifetime, (commandid, opt, @in, @out) => OleCommandTargetExec(commandid, opt, @in, @out, VsCommandHandlerStage.PackageRouting));
      myVsPackageCommandTargetHandlers.QueryStatusHandlers.Add(myLifetime, (ref Guid guidCmdSet, uint cmds, OLECMD[] olecmds, OLECMDTEXT* text)
        => OleCommandTargetQueryStatus(guidCmdSet, olecmds, text, VsCommandHandlerStage.PackageRouting));
      _ = new VsActionManagerPriorityCommandTarget(myLifetime, this, myVsRegisterPriorityCommandTarget);

      Action FResetUiCaches = () => {
        myCacheDiscoveredCommandBarsByActionGroup.Clear();
        myCacheTmpCommandBars = null;
      };
      // The caches are cleared both when a catalogue is added and when it is removed, so command
      // bars are rediscovered against the current parts.
      myCatalogSet.Catalogues.View(myLifetime, (lifetime, catalogue) => lifetime.AddBracket(FResetUiCaches, FResetUiCaches));
    }
    #endregion

    #region IActionLoader Members
    void IActionLoadClient.OnAfterLoadActions(ActionsXmlInfo info) { }

    void IActionLoadClient.OnAfterLoadActions(ICollection<ActionsXmlInfo> infos) {
      // Rediscovery is forced after a full load because the loaded actions may have changed the
      // command bars.
      myCacheDiscoveredCommandBarsByActionGroup.Clear();
      myCacheTmpCommandBars = null;
      IsActionManagerInitializing = false;
    }

    void IActionLoadClient.OnBeforeLoadActions(ActionsXmlInfo info) { }

    void IActionLoadClient.OnBeforeLoadActions(ICollection<ActionsXmlInfo> infos) {
      IsActionManagerInitializing = true;
    }

    #endregion

    #region Internal class DataConstants
    /// <summary>
    /// Useful shared data constants
    /// </summary>
    public static class DataConstants {
      /// <summary>
      /// Data-context key under which the combo-box path hands the action a shared ComboBoxData
      /// object.
      /// </summary>
      public static readonly DataConstant<ComboBoxData> COMBO_BOX_DATA = new DataConstant<ComboBoxData>("ComboBoxData");

      public class ComboBoxData {
        /// <summary>
        /// Filled by an action's update to give the combo box's list, which an auxiliary command
        /// returns to the IDE.
        /// </summary>
        public string[] Items { get; set; }
        /// <summary>
        /// Set to the chosen text before execution, and read back after an update to give the
        /// current text.
        /// </summary>
        public string CurrentItem { get; set; }
      }
    }
    #endregion
  }
}
