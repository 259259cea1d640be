/*
 * Translates between string action names and integer Visual Studio command numbers under one
 * command set GUID, and exposes that GUID plus two more. The constructor fills two dictionaries
 * with the same 189 pairs, one keyed by name and one keyed by number. Nothing shown here changes
 * them afterwards. TryGetVsCommandIDByActionID turns a name into a CommandID built from the
 * actions GUID and the mapped number. TryGetActionDataByVsCommandID takes such a CommandID back to
 * its stored VsCtoActionData, so a CommandID produced by one lookup is always accepted by the
 * other. The groups and dynamic GUIDs are only handed out through properties.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.VsIntegration.ActionManagement;

#pragma warning disable 1591		// Ignore missing XML documentation

namespace JetBrains.SyneLio.Product.VisualStudio.Customization
{
	/// <summary>
	/// Implements IVsCtoData only through explicit interface members. The GUID properties and both
	/// lookups can therefore be reached only through an IVsCtoData reference, not through a
	/// variable typed VsCtoData. The constructor takes no parameters, so creating an instance needs
	/// nothing else, and each instance builds its own copies of both maps.
	/// </summary>
	[EnvironmentComponent(Sharing.Product)]
	public class VsCtoData : IVsCtoData
	{
		/// <summary>
		/// Command set GUID that both lookups work with. TryGetVsCommandIDByActionID stamps it on
		/// every CommandID it returns, and TryGetActionDataByVsCommandID rejects any CommandID
		/// whose GUID differs. Changing this value changes the identity of all 189 commands at
		/// once, while their numbers stay the same.
		/// </summary>
		private Guid ActionsCommandSetGuidField = new Guid("{d65ae686-2ab7-4933-975d-db7d8e941491}");
		/// <summary>
		/// Exposed only through IVsCtoData.GroupsCommandSetGuid, and neither lookup compares
		/// against it. A CommandID carrying this GUID makes TryGetActionDataByVsCommandID throw
		/// ArgumentOutOfRangeException, even when its number is in the map.
		/// </summary>
		private Guid GroupsCommandSetGuidField = new Guid("{cb20bc7b-4e2d-44af-bba3-972eb80ca01c}");
		/// <summary>
		/// Exposed only through IVsCtoData.DynamicCommandSetGuid. Like the groups GUID, neither
		/// lookup ever matches it.
		/// </summary>
		private Guid DynamicCommandSetGuidField = new Guid("{42f30a4c-c610-4ee5-8821-9e7e151dfc50}");
		/// <summary>
		/// Name-to-number map read by TryGetVsCommandIDByActionID. Its values are bare command
		/// numbers. The GUID is attached only when the lookup builds a CommandID, so every name
		/// here implicitly belongs to the actions command set.
		/// </summary>
		private Dictionary<string, Int32> MapActionToCommandField = new Dictionary<string, Int32>();
		/// <summary>
		/// Number-to-entry map read by TryGetActionDataByVsCommandID, holding the inverse of the
		/// map above: for each name with number k there, this map has key k with an entry for that
		/// name. This holds only if a new command goes into both maps with the same name and
		/// number. Adding it to one map only makes one direction find it and the other miss.
		/// </summary>
		private Dictionary<Int32, VsCtoActionData> MapCommandToActionField = new Dictionary<Int32, VsCtoActionData>();

		/// <summary>
		/// Builds both maps from fixed lists of 189 entries each. Nothing shown adds or removes
		/// entries later, so the content each lookup sees is fixed for the lifetime of the
		/// instance, and the lookups can be called in any order.
		/// </summary>
		public VsCtoData()
		{
			// Dictionary.Add throws ArgumentException on a key it already holds. A name listed
			// twice in this block, or a number listed twice in the block further down, stops the
			// constructor and no instance is produced. The calls here are not ordered by number.
			// Lookups hash the key, so the order of these calls has no effect on results.
			MapActionToCommandField.Add("AboutBox", 28);
			MapActionToCommandField.Add("CloseAll.CloseAll", 22);
			MapActionToCommandField.Add("CloseAll.CloseAllButThis", 21);
			MapActionToCommandField.Add("CloseAll.CloseThis", 20);
			MapActionToCommandField.Add("CloseAll.Group", 23);
			MapActionToCommandField.Add("CollapseInSolutionExplorer", 106);
			MapActionToCommandField.Add("CopyLayerToLayer", 67);
			// The twenty numbered CopyLayerToLayer items take the run 68 to 87, so Item.NN maps to
			// 68 plus NN; for example Item.13 gives 68 + 13 = 81. An Item.20 following the same
			// rule would need 88. The reverse map already gives 88 to
			// SettingsLayersDialogContextMenu, so that Add would throw.
			MapActionToCommandField.Add("CopyLayerToLayer.Item.00", 68);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.01", 69);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.02", 70);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.03", 71);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.04", 72);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.05", 73);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.06", 74);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.07", 75);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.08", 76);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.09", 77);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.10", 78);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.11", 79);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.12", 80);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.13", 81);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.14", 82);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.15", 83);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.16", 84);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.17", 85);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.18", 86);
			MapActionToCommandField.Add("CopyLayerToLayer.Item.19", 87);
			MapActionToCommandField.Add("CopySettingsLayerDiskFilePath", 64);
			MapActionToCommandField.Add("DeleteInjectedLayer", 51);
			MapActionToCommandField.Add("DumpConflictingActions", 105);
			MapActionToCommandField.Add("DumpToolWindowState", 33);
			MapActionToCommandField.Add("EditSettingsLayerOptions", 52);
			MapActionToCommandField.Add("Escape", 19);
			MapActionToCommandField.Add("ExportSettingsToFile", 55);
			MapActionToCommandField.Add("FocusMonitor", 29);
			// GotoNextOccurence has 3 and GotoPreviousOccurence has 2, so this block lists the
			// higher number first while the reverse map lists 2 before 3. Neither lookup depends
			// on that order.
			MapActionToCommandField.Add("GotoNextOccurence", 3);
			MapActionToCommandField.Add("GotoPreviousOccurence", 2);
			MapActionToCommandField.Add("ImportSettingsFromFile", 53);
			MapActionToCommandField.Add("ImportSettingsFromUrl", 54);
			MapActionToCommandField.Add("InjectExistingFileLayerIntoInjectedLayersHost", 50);
			MapActionToCommandField.Add("InjectNewFileLayerIntoInjectedLayersHost", 49);
			MapActionToCommandField.Add("LocateInSolutionExplorer", 107);
			MapActionToCommandField.Add("MoveInjectedLayerAfter", 63);
			MapActionToCommandField.Add("MoveInjectedLayerBefore", 62);
			MapActionToCommandField.Add("MoveInjectedLayerDown", 59);
			MapActionToCommandField.Add("MoveInjectedLayerFirst", 60);
			MapActionToCommandField.Add("MoveInjectedLayerLast", 61);
			MapActionToCommandField.Add("MoveInjectedLayerUp", 58);
			MapActionToCommandField.Add("ObtainPermanentTicket", 98);
			MapActionToCommandField.Add("OpenExceptionReporter", 24);
			MapActionToCommandField.Add("OpenSettingsLayerContainingFolder", 65);
			MapActionToCommandField.Add("ProductPage", 27);
			MapActionToCommandField.Add("RenameInjectedLayer", 66);
			MapActionToCommandField.Add("ResetAllSettings", 57);
			MapActionToCommandField.Add("ResetSelectedSettingsLayers", 56);
			MapActionToCommandField.Add("Resume", 101);
			MapActionToCommandField.Add("ReturnPermanentTicket", 99);
			// The SettingsLayersDialog entries take 88 to 93, directly after the last
			// CopyLayerToLayer item at 87. Listed by name, their numbers appear here as 90, 88,
			// 93, 91, 89, 92.
			MapActionToCommandField.Add("SettingsLayersDialogContext_ImportFrom", 90);
			MapActionToCommandField.Add("SettingsLayersDialogContextMenu", 88);
			MapActionToCommandField.Add("SettingsLayersDialogRightHandToolbar", 93);
			MapActionToCommandField.Add("SettingsLayersDialogToolbar", 91);
			MapActionToCommandField.Add("SettingsLayersDialogToolbar.AddLayer", 89);
			MapActionToCommandField.Add("SettingsLayersDialogToolbar.ImportFrom", 92);
			// The fifteen SettingsStoreView names fill 34 to 48 with no gaps. The bare name holds
			// 34 and the fourteen dotted names take 35 to 48.
			MapActionToCommandField.Add("SettingsStoreView", 34);
			MapActionToCommandField.Add("SettingsStoreView.AddEntry", 39);
			MapActionToCommandField.Add("SettingsStoreView.EditEntry", 37);
			MapActionToCommandField.Add("SettingsStoreView.IsHierarchical", 40);
			MapActionToCommandField.Add("SettingsStoreView.MountPoints.Toolbar", 48);
			MapActionToCommandField.Add("SettingsStoreView.OpenImportExportWindow", 45);
			MapActionToCommandField.Add("SettingsStoreView.OpenMountPoint", 42);
			MapActionToCommandField.Add("SettingsStoreView.OpenMountPointsWindow", 41);
			MapActionToCommandField.Add("SettingsStoreView.OpenSchemaWindow", 43);
			MapActionToCommandField.Add("SettingsStoreView.OpenSettingsStoreWindow", 44);
			MapActionToCommandField.Add("SettingsStoreView.OpenStorage", 35);
			MapActionToCommandField.Add("SettingsStoreView.OpenStoragesWindow", 36);
			MapActionToCommandField.Add("SettingsStoreView.ResetEntry", 38);
			MapActionToCommandField.Add("SettingsStoreView.Storage.Toolbar", 47);
			MapActionToCommandField.Add("SettingsStoreView.Storages.Toolbar", 46);
			// ShowEnterLicense, ShowHelp and ShowOfflineHelp use 97, 95 and 96. With
			// ShowThemedIconsToolWindow at 94 and the two ticket entries at 98 and 99, they fill
			// 94 to 99 without a gap.
			MapActionToCommandField.Add("ShowEnterLicense", 97);
			MapActionToCommandField.Add("ShowHelp", 95);
			MapActionToCommandField.Add("ShowLog", 25);
			MapActionToCommandField.Add("ShowOfflineHelp", 96);
			MapActionToCommandField.Add("ShowOptions", 30);
			MapActionToCommandField.Add("ShowSettingsLayersDialog", 31);
			// ShowStatistics holds 1, the lowest number in either map. No entry uses 0, so a
			// CommandID with the actions GUID and ID 0 finds nothing.
			MapActionToCommandField.Add("ShowStatistics", 1);
			MapActionToCommandField.Add("ShowThemedIconsToolWindow", 94);
			MapActionToCommandField.Add("SubmitFeedback", 100);
			// Resume, Suspend and ToggleSuspended form the consecutive run 101 to 103, even though
			// name order scatters them across this block.
			MapActionToCommandField.Add("Suspend", 102);
			MapActionToCommandField.Add("TabLeft", 26);
			// The SyneLio entries occupy 110 to 185. The entries above use 1 to 108, and 109 is
			// not assigned in either map.
			MapActionToCommandField.Add("SyneLio.About", 142);
			MapActionToCommandField.Add("SyneLio.DownloadUpdate", 140);
			MapActionToCommandField.Add("SyneLio.ExceptionCheck", 135);
			MapActionToCommandField.Add("SyneLio.Help", 137);
			MapActionToCommandField.Add("SyneLio.Internal", 134);
			MapActionToCommandField.Add("SyneLio.Login", 129);
			MapActionToCommandField.Add("SyneLio.Logout", 130);
			MapActionToCommandField.Add("SyneLio.MainMenu", 128);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.ActionBar.Group", 178);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.ContextMenu.Group", 184);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.FilterFixed", 180);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.FixInvestigation", 182);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.GiveUpInvestigation", 181);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.OpenInWeb", 183);
			MapActionToCommandField.Add("SyneLio.MyInvestigations.Refresh", 179);
			// The SyneLio.RemoteRun names cover 151 to 176 in one unbroken run: Common 151 to 155,
			// ChangesView 156 to 161, LocalChangesView 162 to 168, Undo 169 to 170, Commit 171 to
			// 172 and ServerBuilds 173 to 176. That is 26 entries for 26 numbers.
			MapActionToCommandField.Add("SyneLio.RemoteRun.ChangesView.Diff.WorkspaceVersion", 161);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ChangesView.EditSource", 160);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ChangesView.FilterBySolution", 157);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ChangesView.FilterUnchecked", 159);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ChangesView.FilterUnversioned", 158);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ChangesView.Group", 156);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Commit.ActionBar.Group", 171);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Commit.ContextMenu.Group", 172);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Common.CheckAll", 154);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Common.CollapseAll", 153);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Common.ExpandAll", 152);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Common.Group", 151);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Common.UncheckAll", 155);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.ActionBar.Group", 162);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.Commit", 167);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.ConfigurePersonalBuild", 163);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.ContextMenu.Group", 165);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.Refresh", 164);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.ShowInExplorer", 166);
			MapActionToCommandField.Add("SyneLio.RemoteRun.LocalChangesView.Undo", 168);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ServerBuilds.ActionBar.Group", 173);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ServerBuilds.ContextMenu.Group", 176);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ServerBuilds.CustomizeBuild", 174);
			MapActionToCommandField.Add("SyneLio.RemoteRun.ServerBuilds.ResetBuildCustomization", 175);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Undo.ActionBar.Group", 169);
			MapActionToCommandField.Add("SyneLio.RemoteRun.Undo.ContextMenu.Group", 170);
			MapActionToCommandField.Add("SyneLio.ShowChanges.ActionBar.Group", 110);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Apply", 118);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Builds.ActionBar.Group", 120);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Builds.BuildLog", 123);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Builds.ContextMenu.Group", 125);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Builds.FailedTests", 124);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Builds.FilterSucessfull", 121);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Builds.OpenInWeb", 122);
			MapActionToCommandField.Add("SyneLio.ShowChanges.ChangeLayout", 112);
			MapActionToCommandField.Add("SyneLio.ShowChanges.CommitAnyWay", 119);
			MapActionToCommandField.Add("SyneLio.ShowChanges.ContextMenu.Group", 117);
			MapActionToCommandField.Add("SyneLio.ShowChanges.FilterPersonal", 114);
			MapActionToCommandField.Add("SyneLio.ShowChanges.FilterSucessfull", 113);
			MapActionToCommandField.Add("SyneLio.ShowChanges.OpenInWeb", 115);
			MapActionToCommandField.Add("SyneLio.ShowChanges.Refresh", 111);
			MapActionToCommandField.Add("SyneLio.ShowChanges.ShowCommitFailureReason", 116);
			// ViewDetails holds 185. Its name puts it with the ShowChanges entries at 110 to 125,
			// but its number follows the MyInvestigations run that ends at 184.
			MapActionToCommandField.Add("SyneLio.ShowChanges.ViewDetails", 185);
			MapActionToCommandField.Add("SyneLio.ShowCoverageBrowser", 126);
			MapActionToCommandField.Add("SyneLio.ShowCurrentVersion", 136);
			MapActionToCommandField.Add("SyneLio.ShowLocalChanges", 131);
			MapActionToCommandField.Add("SyneLio.ShowLocalHelp", 138);
			MapActionToCommandField.Add("SyneLio.ShowMyInvestigation", 177);
			MapActionToCommandField.Add("SyneLio.ShowOnlineHelp", 139);
			MapActionToCommandField.Add("SyneLio.ShowOptions", 133);
			MapActionToCommandField.Add("SyneLio.ShowServerMyChanges", 132);
			MapActionToCommandField.Add("SyneLio.StatusBar.IconPopup", 144);
			// The six TestsView entries fill 145 to 150. A seventh at 151 would collide with
			// SyneLio.RemoteRun.Common.Group in the reverse map, and that Add would throw.
			MapActionToCommandField.Add("SyneLio.TestsView.ActionBar.Group", 145);
			MapActionToCommandField.Add("SyneLio.TestsView.AddTestsToNewSession", 149);
			MapActionToCommandField.Add("SyneLio.TestsView.ContextMenu.Group", 150);
			MapActionToCommandField.Add("SyneLio.TestsView.NavigateToSource", 147);
			MapActionToCommandField.Add("SyneLio.TestsView.Refresh", 146);
			MapActionToCommandField.Add("SyneLio.TestsView.RunTests", 148);
			MapActionToCommandField.Add("SyneLio.ToggleFilterByCurrentSolution", 127);
			MapActionToCommandField.Add("SyneLio.ToolBar", 143);
			// This name lacks the SyneLio prefix, yet its number, 141, lies between
			// SyneLio.DownloadUpdate at 140 and SyneLio.About at 142.
			MapActionToCommandField.Add("TesmCity.Feedback", 141);
			MapActionToCommandField.Add("TestUpdatesXslt", 32);
			MapActionToCommandField.Add("TextControlDebugMonitor.Show", 18);
			MapActionToCommandField.Add("ToggleSuspended", 103);
			MapActionToCommandField.Add("TreeModelBrowser.CollapseAll", 6);
			// 186 is the first number after the SyneLio run ends at 185, and the last one before
			// the jump to 2482.
			MapActionToCommandField.Add("TreeModelBrowser.Copy", 186);
			MapActionToCommandField.Add("TreeModelBrowser.ExpandAll", 5);
			MapActionToCommandField.Add("TreeModelBrowser.Export", 14);
			MapActionToCommandField.Add("TreeModelBrowser.Export.Html", 17);
			MapActionToCommandField.Add("TreeModelBrowser.Export.Text", 15);
			MapActionToCommandField.Add("TreeModelBrowser.Export.Xml", 16);
			MapActionToCommandField.Add("TreeModelBrowser.ExportPopup", 13);
			// The three ExportSelection entries and TreeModelBrowser.Selection use 2482 to 2485,
			// far above every other number. Numbers 187 to 2481 are unassigned, so they miss in
			// TryGetActionDataByVsCommandID without throwing as long as the GUID matches.
			MapActionToCommandField.Add("TreeModelBrowser.ExportSelection.Html", 2484);
			MapActionToCommandField.Add("TreeModelBrowser.ExportSelection.Text", 2482);
			MapActionToCommandField.Add("TreeModelBrowser.ExportSelection.Xml", 2483);
			MapActionToCommandField.Add("TreeModelBrowser.NextOccurence", 8);
			MapActionToCommandField.Add("TreeModelBrowser.Preview.Horizontal", 12);
			MapActionToCommandField.Add("TreeModelBrowser.Preview.Toggle", 10);
			MapActionToCommandField.Add("TreeModelBrowser.Preview.TogglePopup", 9);
			MapActionToCommandField.Add("TreeModelBrowser.Preview.Vertical", 11);
			MapActionToCommandField.Add("TreeModelBrowser.PreviousOccurence", 7);
			MapActionToCommandField.Add("TreeModelBrowser.Selection", 2485);
			MapActionToCommandField.Add("TreeModelBrowser.Standard", 4);
			MapActionToCommandField.Add("TypeSpace", 104);
			// VsCloseAll holds 108, the highest number in the run that starts at 1. It is also the
			// last name-to-number entry, after which the reverse map's 189 Add calls begin.
			MapActionToCommandField.Add("VsCloseAll", 108);
			// Reverse map, listed in ascending number: 1 to 108, 110 to 186, then 2482 to 2485.
			// That is 108 + 77 + 4 = 189 entries, matching the name-to-number block pair for pair.
			// Every VsCtoActionData here is built with false for both flags, so no entry in this
			// table differs from another in those two values.
			MapCommandToActionField.Add(1, new VsCtoActionData("ShowStatistics", false, false));
			MapCommandToActionField.Add(2, new VsCtoActionData("GotoPreviousOccurence", false, false));
			MapCommandToActionField.Add(3, new VsCtoActionData("GotoNextOccurence", false, false));
			MapCommandToActionField.Add(4, new VsCtoActionData("TreeModelBrowser.Standard", false, false));
			MapCommandToActionField.Add(5, new VsCtoActionData("TreeModelBrowser.ExpandAll", false, false));
			MapCommandToActionField.Add(6, new VsCtoActionData("TreeModelBrowser.CollapseAll", false, false));
			MapCommandToActionField.Add(7, new VsCtoActionData("TreeModelBrowser.PreviousOccurence", false, false));
			MapCommandToActionField.Add(8, new VsCtoActionData("TreeModelBrowser.NextOccurence", false, false));
			MapCommandToActionField.Add(9, new VsCtoActionData("TreeModelBrowser.Preview.TogglePopup", false, false));
			MapCommandToActionField.Add(10, new VsCtoActionData("TreeModelBrowser.Preview.Toggle", false, false));
			MapCommandToActionField.Add(11, new VsCtoActionData("TreeModelBrowser.Preview.Vertical", false, false));
			MapCommandToActionField.Add(12, new VsCtoActionData("TreeModelBrowser.Preview.Horizontal", false, false));
			MapCommandToActionField.Add(13, new VsCtoActionData("TreeModelBrowser.ExportPopup", false, false));
			MapCommandToActionField.Add(14, new VsCtoActionData("TreeModelBrowser.Export", false, false));
			MapCommandToActionField.Add(15, new VsCtoActionData("TreeModelBrowser.Export.Text", false, false));
			MapCommandToActionField.Add(16, new VsCtoActionData("TreeModelBrowser.Export.Xml", false, false));
			MapCommandToActionField.Add(17, new VsCtoActionData("TreeModelBrowser.Export.Html", false, false));
			MapCommandToActionField.Add(18, new VsCtoActionData("TextControlDebugMonitor.Show", false, false));
			MapCommandToActionField.Add(19, new VsCtoActionData("Escape", false, false));
			MapCommandToActionField.Add(20, new VsCtoActionData("CloseAll.CloseThis", false, false));
			MapCommandToActionField.Add(21, new VsCtoActionData("CloseAll.CloseAllButThis", false, false));
			MapCommandToActionField.Add(22, new VsCtoActionData("CloseAll.CloseAll", false, false));
			MapCommandToActionField.Add(23, new VsCtoActionData("CloseAll.Group", false, false));
			MapCommandToActionField.Add(24, new VsCtoActionData("OpenExceptionReporter", false, false));
			MapCommandToActionField.Add(25, new VsCtoActionData("ShowLog", false, false));
			MapCommandToActionField.Add(26, new VsCtoActionData("TabLeft", false, false));
			MapCommandToActionField.Add(27, new VsCtoActionData("ProductPage", false, false));
			MapCommandToActionField.Add(28, new VsCtoActionData("AboutBox", false, false));
			MapCommandToActionField.Add(29, new VsCtoActionData("FocusMonitor", false, false));
			MapCommandToActionField.Add(30, new VsCtoActionData("ShowOptions", false, false));
			MapCommandToActionField.Add(31, new VsCtoActionData("ShowSettingsLayersDialog", false, false));
			MapCommandToActionField.Add(32, new VsCtoActionData("TestUpdatesXslt", false, false));
			MapCommandToActionField.Add(33, new VsCtoActionData("DumpToolWindowState", false, false));
			MapCommandToActionField.Add(34, new VsCtoActionData("SettingsStoreView", false, false));
			MapCommandToActionField.Add(35, new VsCtoActionData("SettingsStoreView.OpenStorage", false, false));
			MapCommandToActionField.Add(36, new VsCtoActionData("SettingsStoreView.OpenStoragesWindow", false, false));
			MapCommandToActionField.Add(37, new VsCtoActionData("SettingsStoreView.EditEntry", false, false));
			MapCommandToActionField.Add(38, new VsCtoActionData("SettingsStoreView.ResetEntry", false, false));
			MapCommandToActionField.Add(39, new VsCtoActionData("SettingsStoreView.AddEntry", false, false));
			MapCommandToActionField.Add(40, new VsCtoActionData("SettingsStoreView.IsHierarchical", false, false));
			MapCommandToActionField.Add(41, new VsCtoActionData("SettingsStoreView.OpenMountPointsWindow", false, false));
			MapCommandToActionField.Add(42, new VsCtoActionData("SettingsStoreView.OpenMountPoint", false, false));
			MapCommandToActionField.Add(43, new VsCtoActionData("SettingsStoreView.OpenSchemaWindow", false, false));
			MapCommandToActionField.Add(44, new VsCtoActionData("SettingsStoreView.OpenSettingsStoreWindow", false, false));
			MapCommandToActionField.Add(45, new VsCtoActionData("SettingsStoreView.OpenImportExportWindow", false, false));
			MapCommandToActionField.Add(46, new VsCtoActionData("SettingsStoreView.Storages.Toolbar", false, false));
			MapCommandToActionField.Add(47, new VsCtoActionData("SettingsStoreView.Storage.Toolbar", false, false));
			MapCommandToActionField.Add(48, new VsCtoActionData("SettingsStoreView.MountPoints.Toolbar", false, false));
			MapCommandToActionField.Add(49, new VsCtoActionData("InjectNewFileLayerIntoInjectedLayersHost", false, false));
			MapCommandToActionField.Add(50, new VsCtoActionData("InjectExistingFileLayerIntoInjectedLayersHost", false, false));
			MapCommandToActionField.Add(51, new VsCtoActionData("DeleteInjectedLayer", false, false));
			MapCommandToActionField.Add(52, new VsCtoActionData("EditSettingsLayerOptions", false, false));
			MapCommandToActionField.Add(53, new VsCtoActionData("ImportSettingsFromFile", false, false));
			MapCommandToActionField.Add(54, new VsCtoActionData("ImportSettingsFromUrl", false, false));
			MapCommandToActionField.Add(55, new VsCtoActionData("ExportSettingsToFile", false, false));
			MapCommandToActionField.Add(56, new VsCtoActionData("ResetSelectedSettingsLayers", false, false));
			MapCommandToActionField.Add(57, new VsCtoActionData("ResetAllSettings", false, false));
			MapCommandToActionField.Add(58, new VsCtoActionData("MoveInjectedLayerUp", false, false));
			MapCommandToActionField.Add(59, new VsCtoActionData("MoveInjectedLayerDown", false, false));
			MapCommandToActionField.Add(60, new VsCtoActionData("MoveInjectedLayerFirst", false, false));
			MapCommandToActionField.Add(61, new VsCtoActionData("MoveInjectedLayerLast", false, false));
			MapCommandToActionField.Add(62, new VsCtoActionData("MoveInjectedLayerBefore", false, false));
			MapCommandToActionField.Add(63, new VsCtoActionData("MoveInjectedLayerAfter", false, false));
			MapCommandToActionField.Add(64, new VsCtoActionData("CopySettingsLayerDiskFilePath", false, false));
			MapCommandToActionField.Add(65, new VsCtoActionData("OpenSettingsLayerContainingFolder", false, false));
			MapCommandToActionField.Add(66, new VsCtoActionData("RenameInjectedLayer", false, false));
			// The CopyLayerToLayer entry itself sits at 67, directly before its twenty numbered
			// items, so the whole group spans 67 to 87 without a gap.
			MapCommandToActionField.Add(67, new VsCtoActionData("CopyLayerToLayer", false, false));
			MapCommandToActionField.Add(68, new VsCtoActionData("CopyLayerToLayer.Item.00", false, false));
			MapCommandToActionField.Add(69, new VsCtoActionData("CopyLayerToLayer.Item.01", false, false));
			MapCommandToActionField.Add(70, new VsCtoActionData("CopyLayerToLayer.Item.02", false, false));
			MapCommandToActionField.Add(71, new VsCtoActionData("CopyLayerToLayer.Item.03", false, false));
			MapCommandToActionField.Add(72, new VsCtoActionData("CopyLayerToLayer.Item.04", false, false));
			MapCommandToActionField.Add(73, new VsCtoActionData("CopyLayerToLayer.Item.05", false, false));
			MapCommandToActionField.Add(74, new VsCtoActionData("CopyLayerToLayer.Item.06", false, false));
			MapCommandToActionField.Add(75, new VsCtoActionData("CopyLayerToLayer.Item.07", false, false));
			MapCommandToActionField.Add(76, new VsCtoActionData("CopyLayerToLayer.Item.08", false, false));
			MapCommandToActionField.Add(77, new VsCtoActionData("CopyLayerToLayer.Item.09", false, false));
			MapCommandToActionField.Add(78, new VsCtoActionData("CopyLayerToLayer.Item.10", false, false));
			MapCommandToActionField.Add(79, new VsCtoActionData("CopyLayerToLayer.Item.11", false, false));
			MapCommandToActionField.Add(80, new VsCtoActionData("CopyLayerToLayer.Item.12", false, false));
			MapCommandToActionField.Add(81, new VsCtoActionData("CopyLayerToLayer.Item.13", false, false));
			MapCommandToActionField.Add(82, new VsCtoActionData("CopyLayerToLayer.Item.14", false, false));
			MapCommandToActionField.Add(83, new VsCtoActionData("CopyLayerToLayer.Item.15", false, false));
			MapCommandToActionField.Add(84, new VsCtoActionData("CopyLayerToLayer.Item.16", false, false));
			MapCommandToActionField.Add(85, new VsCtoActionData("CopyLayerToLayer.Item.17", false, false));
			MapCommandToActionField.Add(86, new VsCtoActionData("CopyLayerToLayer.Item.18", false, false));
			MapCommandToActionField.Add(87, new VsCtoActionData("CopyLayerToLayer.Item.19", false, false));
			MapCommandToActionField.Add(88, new VsCtoActionData("SettingsLayersDialogContextMenu", false, false));
			MapCommandToActionField.Add(89, new VsCtoActionData("SettingsLayersDialogToolbar.AddLayer", false, false));
			MapCommandToActionField.Add(90, new VsCtoActionData("SettingsLayersDialogContext_ImportFrom", false, false));
			MapCommandToActionField.Add(91, new VsCtoActionData("SettingsLayersDialogToolbar", false, false));
			MapCommandToActionField.Add(92, new VsCtoActionData("SettingsLayersDialogToolbar.ImportFrom", false, false));
			MapCommandToActionField.Add(93, new VsCtoActionData("SettingsLayersDialogRightHandToolbar", false, false));
			MapCommandToActionField.Add(94, new VsCtoActionData("ShowThemedIconsToolWindow", false, false));
			MapCommandToActionField.Add(95, new VsCtoActionData("ShowHelp", false, false));
			MapCommandToActionField.Add(96, new VsCtoActionData("ShowOfflineHelp", false, false));
			MapCommandToActionField.Add(97, new VsCtoActionData("ShowEnterLicense", false, false));
			MapCommandToActionField.Add(98, new VsCtoActionData("ObtainPermanentTicket", false, false));
			MapCommandToActionField.Add(99, new VsCtoActionData("ReturnPermanentTicket", false, false));
			MapCommandToActionField.Add(100, new VsCtoActionData("SubmitFeedback", false, false));
			MapCommandToActionField.Add(101, new VsCtoActionData("Resume", false, false));
			MapCommandToActionField.Add(102, new VsCtoActionData("Suspend", false, false));
			MapCommandToActionField.Add(103, new VsCtoActionData("ToggleSuspended", false, false));
			MapCommandToActionField.Add(104, new VsCtoActionData("TypeSpace", false, false));
			MapCommandToActionField.Add(105, new VsCtoActionData("DumpConflictingActions", false, false));
			MapCommandToActionField.Add(106, new VsCtoActionData("CollapseInSolutionExplorer", false, false));
			MapCommandToActionField.Add(107, new VsCtoActionData("LocateInSolutionExplorer", false, false));
			MapCommandToActionField.Add(108, new VsCtoActionData("VsCloseAll", false, false));
			// The number before this one has no entry. TryGetActionDataByVsCommandID called with
			// the actions GUID and 109 therefore returns the default VsCtoActionData rather than
			// throwing.
			MapCommandToActionField.Add(110, new VsCtoActionData("SyneLio.ShowChanges.ActionBar.Group", false, false));
			MapCommandToActionField.Add(111, new VsCtoActionData("SyneLio.ShowChanges.Refresh", false, false));
			MapCommandToActionField.Add(112, new VsCtoActionData("SyneLio.ShowChanges.ChangeLayout", false, false));
			MapCommandToActionField.Add(113, new VsCtoActionData("SyneLio.ShowChanges.FilterSucessfull", false, false));
			MapCommandToActionField.Add(114, new VsCtoActionData("SyneLio.ShowChanges.FilterPersonal", false, false));
			MapCommandToActionField.Add(115, new VsCtoActionData("SyneLio.ShowChanges.OpenInWeb", false, false));
			MapCommandToActionField.Add(116, new VsCtoActionData("SyneLio.ShowChanges.ShowCommitFailureReason", false, false));
			MapCommandToActionField.Add(117, new VsCtoActionData("SyneLio.ShowChanges.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(118, new VsCtoActionData("SyneLio.ShowChanges.Apply", false, false));
			MapCommandToActionField.Add(119, new VsCtoActionData("SyneLio.ShowChanges.CommitAnyWay", false, false));
			MapCommandToActionField.Add(120, new VsCtoActionData("SyneLio.ShowChanges.Builds.ActionBar.Group", false, false));
			MapCommandToActionField.Add(121, new VsCtoActionData("SyneLio.ShowChanges.Builds.FilterSucessfull", false, false));
			MapCommandToActionField.Add(122, new VsCtoActionData("SyneLio.ShowChanges.Builds.OpenInWeb", false, false));
			MapCommandToActionField.Add(123, new VsCtoActionData("SyneLio.ShowChanges.Builds.BuildLog", false, false));
			MapCommandToActionField.Add(124, new VsCtoActionData("SyneLio.ShowChanges.Builds.FailedTests", false, false));
			MapCommandToActionField.Add(125, new VsCtoActionData("SyneLio.ShowChanges.Builds.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(126, new VsCtoActionData("SyneLio.ShowCoverageBrowser", false, false));
			MapCommandToActionField.Add(127, new VsCtoActionData("SyneLio.ToggleFilterByCurrentSolution", false, false));
			MapCommandToActionField.Add(128, new VsCtoActionData("SyneLio.MainMenu", false, false));
			MapCommandToActionField.Add(129, new VsCtoActionData("SyneLio.Login", false, false));
			MapCommandToActionField.Add(130, new VsCtoActionData("SyneLio.Logout", false, false));
			MapCommandToActionField.Add(131, new VsCtoActionData("SyneLio.ShowLocalChanges", false, false));
			MapCommandToActionField.Add(132, new VsCtoActionData("SyneLio.ShowServerMyChanges", false, false));
			MapCommandToActionField.Add(133, new VsCtoActionData("SyneLio.ShowOptions", false, false));
			MapCommandToActionField.Add(134, new VsCtoActionData("SyneLio.Internal", false, false));
			MapCommandToActionField.Add(135, new VsCtoActionData("SyneLio.ExceptionCheck", false, false));
			MapCommandToActionField.Add(136, new VsCtoActionData("SyneLio.ShowCurrentVersion", false, false));
			MapCommandToActionField.Add(137, new VsCtoActionData("SyneLio.Help", false, false));
			MapCommandToActionField.Add(138, new VsCtoActionData("SyneLio.ShowLocalHelp", false, false));
			MapCommandToActionField.Add(139, new VsCtoActionData("SyneLio.ShowOnlineHelp", false, false));
			MapCommandToActionField.Add(140, new VsCtoActionData("SyneLio.DownloadUpdate", false, false));
			// Because this entry's name lacks the SyneLio prefix while its number sits inside the
			// SyneLio run, a number range and a name prefix do not pick out the same set of
			// entries here.
			MapCommandToActionField.Add(141, new VsCtoActionData("TesmCity.Feedback", false, false));
			MapCommandToActionField.Add(142, new VsCtoActionData("SyneLio.About", false, false));
			MapCommandToActionField.Add(143, new VsCtoActionData("SyneLio.ToolBar", false, false));
			MapCommandToActionField.Add(144, new VsCtoActionData("SyneLio.StatusBar.IconPopup", false, false));
			MapCommandToActionField.Add(145, new VsCtoActionData("SyneLio.TestsView.ActionBar.Group", false, false));
			MapCommandToActionField.Add(146, new VsCtoActionData("SyneLio.TestsView.Refresh", false, false));
			MapCommandToActionField.Add(147, new VsCtoActionData("SyneLio.TestsView.NavigateToSource", false, false));
			MapCommandToActionField.Add(148, new VsCtoActionData("SyneLio.TestsView.RunTests", false, false));
			MapCommandToActionField.Add(149, new VsCtoActionData("SyneLio.TestsView.AddTestsToNewSession", false, false));
			MapCommandToActionField.Add(150, new VsCtoActionData("SyneLio.TestsView.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(151, new VsCtoActionData("SyneLio.RemoteRun.Common.Group", false, false));
			MapCommandToActionField.Add(152, new VsCtoActionData("SyneLio.RemoteRun.Common.ExpandAll", false, false));
			MapCommandToActionField.Add(153, new VsCtoActionData("SyneLio.RemoteRun.Common.CollapseAll", false, false));
			MapCommandToActionField.Add(154, new VsCtoActionData("SyneLio.RemoteRun.Common.CheckAll", false, false));
			MapCommandToActionField.Add(155, new VsCtoActionData("SyneLio.RemoteRun.Common.UncheckAll", false, false));
			MapCommandToActionField.Add(156, new VsCtoActionData("SyneLio.RemoteRun.ChangesView.Group", false, false));
			MapCommandToActionField.Add(157, new VsCtoActionData("SyneLio.RemoteRun.ChangesView.FilterBySolution", false, false));
			MapCommandToActionField.Add(158, new VsCtoActionData("SyneLio.RemoteRun.ChangesView.FilterUnversioned", false, false));
			MapCommandToActionField.Add(159, new VsCtoActionData("SyneLio.RemoteRun.ChangesView.FilterUnchecked", false, false));
			MapCommandToActionField.Add(160, new VsCtoActionData("SyneLio.RemoteRun.ChangesView.EditSource", false, false));
			MapCommandToActionField.Add(161, new VsCtoActionData("SyneLio.RemoteRun.ChangesView.Diff.WorkspaceVersion", false, false));
			MapCommandToActionField.Add(162, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.ActionBar.Group", false, false));
			MapCommandToActionField.Add(163, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.ConfigurePersonalBuild", false, false));
			MapCommandToActionField.Add(164, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.Refresh", false, false));
			MapCommandToActionField.Add(165, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(166, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.ShowInExplorer", false, false));
			MapCommandToActionField.Add(167, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.Commit", false, false));
			MapCommandToActionField.Add(168, new VsCtoActionData("SyneLio.RemoteRun.LocalChangesView.Undo", false, false));
			MapCommandToActionField.Add(169, new VsCtoActionData("SyneLio.RemoteRun.Undo.ActionBar.Group", false, false));
			MapCommandToActionField.Add(170, new VsCtoActionData("SyneLio.RemoteRun.Undo.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(171, new VsCtoActionData("SyneLio.RemoteRun.Commit.ActionBar.Group", false, false));
			MapCommandToActionField.Add(172, new VsCtoActionData("SyneLio.RemoteRun.Commit.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(173, new VsCtoActionData("SyneLio.RemoteRun.ServerBuilds.ActionBar.Group", false, false));
			MapCommandToActionField.Add(174, new VsCtoActionData("SyneLio.RemoteRun.ServerBuilds.CustomizeBuild", false, false));
			MapCommandToActionField.Add(175, new VsCtoActionData("SyneLio.RemoteRun.ServerBuilds.ResetBuildCustomization", false, false));
			MapCommandToActionField.Add(176, new VsCtoActionData("SyneLio.RemoteRun.ServerBuilds.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(177, new VsCtoActionData("SyneLio.ShowMyInvestigation", false, false));
			MapCommandToActionField.Add(178, new VsCtoActionData("SyneLio.MyInvestigations.ActionBar.Group", false, false));
			MapCommandToActionField.Add(179, new VsCtoActionData("SyneLio.MyInvestigations.Refresh", false, false));
			MapCommandToActionField.Add(180, new VsCtoActionData("SyneLio.MyInvestigations.FilterFixed", false, false));
			MapCommandToActionField.Add(181, new VsCtoActionData("SyneLio.MyInvestigations.GiveUpInvestigation", false, false));
			MapCommandToActionField.Add(182, new VsCtoActionData("SyneLio.MyInvestigations.FixInvestigation", false, false));
			MapCommandToActionField.Add(183, new VsCtoActionData("SyneLio.MyInvestigations.OpenInWeb", false, false));
			MapCommandToActionField.Add(184, new VsCtoActionData("SyneLio.MyInvestigations.ContextMenu.Group", false, false));
			MapCommandToActionField.Add(185, new VsCtoActionData("SyneLio.ShowChanges.ViewDetails", false, false));
			MapCommandToActionField.Add(186, new VsCtoActionData("TreeModelBrowser.Copy", false, false));
			// Entries from here use four-digit numbers. CommandID.ID is an int, so these fit like
			// any other, and the dictionary does not need the numbers to be contiguous.
			MapCommandToActionField.Add(2482, new VsCtoActionData("TreeModelBrowser.ExportSelection.Text", false, false));
			MapCommandToActionField.Add(2483, new VsCtoActionData("TreeModelBrowser.ExportSelection.Xml", false, false));
			MapCommandToActionField.Add(2484, new VsCtoActionData("TreeModelBrowser.ExportSelection.Html", false, false));
			// 2485 is the highest number in the table. After this line both maps hold 189 entries
			// and the constructor returns. If any Add above had thrown, the partly filled maps
			// would be lost along with the unfinished object.
			MapCommandToActionField.Add(2485, new VsCtoActionData("TreeModelBrowser.Selection", false, false));
		}

		/// <summary>
		/// Returns the GUID stored in ActionsCommandSetGuidField. Guid is a value type, so callers
		/// receive a copy and cannot alter the field through it. A caller building its own
		/// CommandID for TryGetActionDataByVsCommandID must use this GUID, or the call throws.
		/// </summary>
		Guid IVsCtoData.ActionsCommandSetGuid
		{
			get
			{
				return ActionsCommandSetGuidField;
			}
		}

		/// <summary>
		/// Returns a copy of the groups GUID. Neither lookup in this class uses it.
		/// </summary>
		Guid IVsCtoData.GroupsCommandSetGuid
		{
			get
			{
				return GroupsCommandSetGuidField;
			}
		}

		/// <summary>
		/// Returns a copy of the dynamic GUID. As with the groups GUID, both lookups ignore it, and
		/// TryGetActionDataByVsCommandID rejects a CommandID carrying it.
		/// </summary>
		Guid IVsCtoData.DynamicCommandSetGuid
		{
			get
			{
				return DynamicCommandSetGuidField;
			}
		}

		/// <summary>
		/// Resolves a CommandID to its stored VsCtoActionData. It checks the argument for null,
		/// then requires the actions GUID, then looks the number up in MapCommandToActionField. For
		/// example, (actions GUID, 129) returns the entry for SyneLio.Login and (actions GUID, 109)
		/// returns the default value. (groups GUID, 129) throws ArgumentOutOfRangeException even
		/// though 129 is in the map.
		/// </summary>
		VsCtoActionData IVsCtoData.TryGetActionDataByVsCommandID(System.ComponentModel.Design.CommandID CommandID)
		{
			// Left unassigned here. TryGetValue always writes it, with the found entry on a hit or
			// with the type's default value on a miss.
			VsCtoActionData ActionDataResult;
			// This check has to come before the GUID comparison, which reads CommandID.Guid.
			// Without it a null argument would fail with NullReferenceException instead of an
			// ArgumentNullException naming the parameter.
			if (CommandID == null) {
				throw new ArgumentNullException("CommandID");
			}
			// Guid equality compares the full value. A mismatch throws rather than returning the
			// default value, so callers that may pass commands from other command sets must
			// compare the GUID first or catch ArgumentOutOfRangeException. An unknown number under
			// the right GUID, by contrast, does not throw. The exception carries the whole
			// CommandID as its actual value.
			if (CommandID.Guid != ActionsCommandSetGuidField) {
				throw new ArgumentOutOfRangeException("CommandID", CommandID, "The VS Command ID does not belong to the product's command set.");
			}
			// The bool result of TryGetValue is not used. On a hit the out variable holds the
			// entry, on a miss it holds default(VsCtoActionData), and the method returns that
			// value either way.
			MapCommandToActionField.TryGetValue(CommandID.ID, out ActionDataResult);
			return ActionDataResult;
		}

		/// <summary>
		/// Resolves an action name to a CommandID under the actions command set. It throws only for
		/// a null name; any other string either finds its number or yields null. For example,
		/// "TreeModelBrowser.Selection" gives (actions GUID, 2485) and "Escape" gives (actions
		/// GUID, 19), while an unlisted name yields null.
		/// </summary>
		System.ComponentModel.Design.CommandID IVsCtoData.TryGetVsCommandIDByActionID(string ActionID)
		{
			// Receives the mapped number on a hit. On a miss TryGetValue sets it to 0, but that
			// value is never used because the miss path returns null instead.
			Int32 VSCommandIDResult;
			// Dictionary.TryGetValue would itself throw ArgumentNullException for a null key.
			// Checking first makes the exception name ActionID, matching this method's parameter.
			if (ActionID == null) {
				throw new ArgumentNullException("ActionID");
			}
			// Lookup uses the dictionary's default string comparer, which is ordinal and
			// case-sensitive. "synelio.login" therefore does not match "SyneLio.Login" and
			// yields null. An empty string is a valid key and simply misses.
			if (MapActionToCommandField.TryGetValue(ActionID, out VSCommandIDResult)) {
				// Every hit is paired with the actions command set GUID, never the groups or
				// dynamic one, so the result can always be passed back to
				// TryGetActionDataByVsCommandID without tripping its GUID check. A new CommandID
				// is built on each call. For example, "SyneLio.Login" gives (actions GUID, 129).
				return new System.ComponentModel.Design.CommandID(ActionsCommandSetGuidField, VSCommandIDResult);
			}
			// An unknown name yields null rather than an exception, unlike a foreign GUID in
			// TryGetActionDataByVsCommandID. Callers must check the result before passing it on,
			// since handing null to TryGetActionDataByVsCommandID throws ArgumentNullException.
			return null;
		}
	}
}
