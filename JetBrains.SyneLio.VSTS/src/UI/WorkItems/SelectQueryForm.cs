/*
 * Shows the given projects as a tree of project nodes with one child node per stored query, each
 * holding its StoredQuery in Tag; OK is enabled only while a query node is selected, and
 * SelectedQuery returns that query.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace JetBrains.SyneLio.VSTS.UI.WorkItems
{
  /// <summary>
  /// Picks one stored work item query of the given team projects.
  /// </summary>
  public class SelectQueryForm : Form
  {
    private readonly TreeView myTree = new TreeView {Dock = DockStyle.Fill};

    public SelectQueryForm([NotNull] IEnumerable<Project> projects)
    {
      Text = "Select Query";
      foreach (Project project in projects)
      {
        // Project nodes carry no Tag, so selecting one makes SelectedQuery null and keeps OK
        // disabled.
        TreeNode projectNode = myTree.Nodes.Add(project.Name);
        foreach (StoredQuery query in project.StoredQueries)
          projectNode.Nodes.Add(new TreeNode(query.Name) {Tag = query});
      }
      myTree.ExpandAll();
      var ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Enabled = false, Dock = DockStyle.Right};
      var cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right};
      myTree.AfterSelect += (sender, args) => ok.Enabled = SelectedQuery != null;
      var buttons = new Panel {Dock = DockStyle.Bottom, Height = ok.Height};
      buttons.Controls.Add(ok);
      buttons.Controls.Add(cancel);
      // The Fill tree is added before the bottom button panel, so it is docked last and fills the
      // space above the panel.
      Controls.Add(myTree);
      Controls.Add(buttons);
      AcceptButton = ok;
      CancelButton = cancel;
    }

    [CanBeNull]
    public StoredQuery SelectedQuery
    {
      get { return myTree.SelectedNode == null ? null : myTree.SelectedNode.Tag as StoredQuery; }
    }
  }
}
