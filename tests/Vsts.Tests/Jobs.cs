using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.Settings;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.CustomUI.MessageBox;
using JetBrains.Threading;
using JetBrains.UI.Application.Progress;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.VSTS;
using JetBrains.SyneLio.VSTS.Options;
using JetBrains.SyneLio.VSTS.UI;
using JetBrains.UI.Options;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Vsts.Tests
{
  /// <summary>
  /// The jobs of the TFS support, done in the stand-in IDE on the opened solution in a TFS workspace (see TfsDriver);
  /// what a job leaves to the IDE's message loop is done by the action it returns, run afterwards.
  /// </summary>
  internal static class Jobs
  {
    public static Action[] Do(string job, Lifetime lifetime, IComponentContainer product, ISolution solution, Workspace workspace, StoredQuery query)
    {
      var settings = solution.GetComponent<ITfsSettings>();
      var provider = solution.GetComponent<TFSDelayedCommitProvider>();
      var persistence = solution.GetComponent<IPersistenceManager>();
      switch (job)
      {
      case "pending":
        settings.SupportEnabled = true;
        foreach (VcsChange change in provider.GetPendingChanges(NullProgressIndicator.Instance).OrderBy(change => change.FilePath))
          TfsDriver.Tell("pending {0} {1} {2}", change.ChangeType, Path.GetFileName(change.FilePath), change.Uri);
        return new Action[0];

      case "commit":
      case "comment":
        settings.SupportEnabled = true;
        persistence.Store(new RemoteRunSettings {BuildServerUrl = TfsDriver.Option("TfsBuildServer")});
        Action told = () =>
        {
          foreach (Shelveset shelveset in workspace.VersionControlServer.QueryShelvesets(null, null))
            TfsDriver.Tell("shelveset {0}: {1}", shelveset.Name, shelveset.Comment);
          foreach (PendingChange change in workspace.GetPendingChanges())
            TfsDriver.Tell("still pending {0} {1}", change.ChangeTypeName, change.ServerItem);
          foreach (string file in Directory.GetFiles(Path.Combine(TfsDriver.Option("TfsData"), "server", "changesets")).OrderBy(f => f))
            TfsDriver.Tell("changeset {0}", XElement.Load(file).ToString(SaveOptions.DisableFormatting));
        };
        if (job == "commit")
        {
          // the user's click on Commit (the host's /Exec) starts the flow, which tells how it ended in a message box (the
          // user32 stand-in writes it to standard error); the workspace is told when the IDE closes the product
          lifetime.AddAction(told);
          return new Action[0];
        }
        // as the commit dialog calls it: its comment and its work items page's choice
        WorkItem item = query.Project.Store.Query(query.QueryText, new System.Collections.Hashtable {{"project", "Proj"}}).Cast<WorkItem>().Single();
        var errors = new ErrorManager();
        bool committed = solution.GetComponent<PreTestedCommit>().Run(NullProgressIndicator.Instance, errors, "Fix the build",
          bag => bag.SetExtraParameter(new[] {new WorkItemCheckinInfo(item, WorkItemCheckinAction.Associate)}));
        TfsDriver.Tell("committed: {0} {1}", committed, errors.GetErrorsSummary());
        told();
        return new Action[0];

      case "options":
      case "mistake":
        // the user's answer to a message box: Cancel, after it is told
        Func<IntPtr, string, string, MessageBoxFlags, DialogBoxCommandId?> answer = (window, text, caption, flags) =>
        {
          TfsDriver.Tell("message box: {0}", text.Replace("\n", " | "));
          return DialogBoxCommandId.IDCANCEL;
        };
        JetBrains.Util.MessageBox.MessageBoxHandlers.Add(answer);
        var definition = Lifetimes.Define(EternalLifetime.Instance, "OptionsDialog");
        OptionsDialog dialog = TestWindows.CreateOptionsDialog(product, definition);
        dialog.Show();
        Application.DoEvents();
        dialog.CurrentPage = dialog.GetPage("TFS.Settings");
        Application.DoEvents();
        foreach (string name in new[] {"myNameTB", "myServerTB", "myOwnerTB", "myCommentTB", "myMappingsTB"})
          foreach (Control box in dialog.Controls.Find(name, true))
            TfsDriver.Tell("{0}: {1} (shown: {2})", name, box.Text, box.Visible);
        var enable = (CheckBox) dialog.Controls.Find("myEnableCB", true).Single();
        TfsDriver.Tell("enabled on the page: {0}", enable.Checked);
        enable.Checked = true;
        // OK is merged into the dialog's transaction on a later turn of the loop
        return new Action[] {((Button) dialog.AcceptButton).PerformClick, () => { }, () =>
        {
          TfsDriver.Tell("dialog closed: {0}", !dialog.Visible);
          TfsDriver.Tell("support enabled: {0}", settings.SupportEnabled);
          TfsDriver.Tell("stored: {0}", persistence.LoadSingle(new TfsSettingsData()).Enabled);
          dialog.Close();
          definition.Terminate();
        }};

      case "page":
        settings.SupportEnabled = true;
        var pageSettings = persistence.LoadSingle(new TFSCommitPageSettings());
        pageSettings.SelectedQueryGUID = query.QueryGuid;
        pageSettings.SelectedQueryHistory.Add(query.QueryGuid);
        persistence.Store(pageSettings);
        VcsChange[] changes = provider.GetPendingChanges(NullProgressIndicator.Instance).OrderBy(change => change.FilePath).ToArray();
        // as the provider makes it (GetCustomDelayedCommitUI), with icons Mono can draw
        var page = new TFSCommitPageUI(persistence, product.GetComponent<IThreading>(), product.GetComponent<UITaskExecutor>(), workspace,
          changes.Select(change => change.FilePath), product.GetComponent<TCMessageBox>(), GdiIcons.Create());
        var data = new ParametersBag();
        page.LoadRequiredData(data, NullProgressIndicator.Instance);
        page.Initialize(data);
        // as the commit dialog shows it: the changes above, the provider's page below
        var form = new Form {Text = "Commit", Width = 760, Height = 560, StartPosition = FormStartPosition.Manual, Left = 0, Top = 0};
        var list = new ListBox {Dock = DockStyle.Top, Height = 90};
        list.Items.AddRange(changes.Select(change => (object) (change.ChangeTypeString + "  " + change.Uri)).ToArray());
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        form.Controls.Add(list);
        form.Show();
        page.OnShown();
        // the work items panel adds and selects the remembered query on later turns of the loop
        return new Action[] {() =>
        {
          Application.DoEvents();
          form.Refresh();
          Application.DoEvents();
          foreach (var tab in page.Controls.Find("myTabs", true).Single().Controls.OfType<ToolStrip>().SelectMany(bar => bar.Items.Cast<ToolStripItem>()))
            TfsDriver.Tell("tab {0}", tab.Text);
          var tree = TestWindows.AllControls(page).OfType<DevExpress.XtraTreeList.TreeList>().First(t => t.Visible);
          foreach (DevExpress.XtraTreeList.Nodes.TreeListNode node in tree.Nodes)
            TfsDriver.Tell("work item {0} {1} {2} {3}", node[1], node[2], node[3], node[4]);
          string shot = TfsDriver.Option("TfsShot");
          if (shot != null)
            using (var import = Process.Start("import", "-window root " + shot))
              import.WaitForExit();
          form.Close();
        }};
      }
      throw new ArgumentException("No job " + job);
    }
  }
}
