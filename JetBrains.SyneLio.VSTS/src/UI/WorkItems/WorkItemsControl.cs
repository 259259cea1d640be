/*
 * Shows the work items of a Team Foundation Server stored query in a tree grid, where the user
 * ticks items and picks a check-in action for each, and passes the ticked ones on as check-in
 * info. The host calls LoadRequiredData to fetch team projects through the model, then
 * InitializeUI to refill the query combobox from the model's query history and reselect the last
 * query. Choosing a query in the combobox, either directly or through the select-query dialog,
 * stores its GUID in the model, runs the query and rebuilds the grid. SaveParameters reads the
 * grid back into WorkItemCheckinInfo objects. Changes to the combobox and the error label go
 * through the threading service's ExecuteOrQueue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Util;
using JetBrains.Threading;
using JetBrains.SyneLio.Utils;
using JetBrains.Annotations;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Utils.CustomUI.MessageBox;
using JetBrains.SyneLio.VSTS.UI;

namespace JetBrains.SyneLio.VSTS.UI.WorkItems
{
  public class WorkItemsControl : TFSControlBase
  {
    [NotNull] private readonly IThreading myThreading;
    [NotNull] private readonly TCMessageBox myMessageBox;
    [NotNull] private readonly IWorkItemsControlModel myModel;
    /// <summary>
    /// Null until LoadRequiredData runs; while it is null, ResolveQuery returns null and the
    /// select-query button does nothing.
    /// </summary>
    private IEnumerable<Project> myProjects;
    [NotNull] private readonly TreeList myTreeList;
    [NotNull] private readonly Label myErrorLabel;
    private const string ERROR_MESSAGE = "Something went wrong during the query Work Items";

    public WorkItemsControl([NotNull] IWorkItemsControlModel model, [NotNull] IThreading threading, [NotNull] TCMessageBox messageBox)
    {
      myModel = model;
      myThreading = threading;
      myMessageBox = messageBox;

      // Must run before the setup below, because it creates myToolStripContainer and the combobox
      // and sets Width to 539, which the title column's width depends on.
      InitializeComponent();

      {//Setup myTreeList
        // Rows keep their WorkItem in the node Tag, and columns 0 to 5 (check, type, id, title,
        // state, action) are used by index in several methods, so reordering columns means
        // updating GetResultWorkItems, UpdateTree and treeList_CellValueChanging together.
        myTreeList = new TreeList();
        RepositoryItemComboBox itemCheckInAction = new RepositoryItemComboBox();
        itemCheckInAction.TextEditStyle = TextEditStyles.HideTextEditor; 
        // Only these two actions are offered; a row left untouched keeps the empty string set in
        // UpdateTree, which GetResultWorkItems maps to None.
        itemCheckInAction.Items.AddRange(new object[]{WorkItemCheckinAction.Resolve, WorkItemCheckinAction.Associate});
        myTreeList.RepositoryItems.Add(itemCheckInAction);

        RepositoryItemCheckEdit itemCheckBox = new RepositoryItemCheckEdit();
        myTreeList.RepositoryItems.Add(itemCheckBox);

        myTreeList.Columns.Add();
        myTreeList.Columns[0].VisibleIndex = 0;
        myTreeList.Columns[0].Width = SystemFonts.DialogFont.Height;
        myTreeList.Columns[0].Caption = " ";
        myTreeList.Columns[0].UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.Boolean;
        myTreeList.Columns[0].ColumnEdit = itemCheckBox;

        myTreeList.Columns.Add();
        myTreeList.Columns[1].VisibleIndex = 1;
        myTreeList.Columns[1].Width = SystemFonts.DialogFont.Height * 5;
        myTreeList.Columns[1].Caption = @"Work Item";
        myTreeList.Columns[1].UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
        myTreeList.Columns[1].OptionsColumn.ReadOnly = true;
        myTreeList.Columns[1].OptionsColumn.AllowFocus = false;

        myTreeList.Columns.Add();
        myTreeList.Columns[2].VisibleIndex = 2;
        myTreeList.Columns[2].Width = SystemFonts.DialogFont.Height * 3;
        myTreeList.Columns[2].Caption = @"Id";
        myTreeList.Columns[2].UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.Integer;
        myTreeList.Columns[2].OptionsColumn.ReadOnly = true;
        myTreeList.Columns[2].OptionsColumn.AllowFocus = false;

        myTreeList.Columns.Add();
        myTreeList.Columns[3].VisibleIndex = 3;
        // The other five columns take 1 + 5 + 3 + 5 + 6 = 20 font heights, so the title gets the
        // rest of the control's width; with a 13-pixel font that is 539 - 260 = 279 pixels.
        myTreeList.Columns[3].Width = Width - SystemFonts.DialogFont.Height * 20;
        myTreeList.Columns[3].Caption = @"Title";
        myTreeList.Columns[3].UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
        myTreeList.Columns[3].OptionsColumn.ReadOnly = true;
        myTreeList.Columns[3].OptionsColumn.AllowFocus = false;

        myTreeList.Columns.Add();
        myTreeList.Columns[4].VisibleIndex = 4;
        myTreeList.Columns[4].Width = SystemFonts.DialogFont.Height * 5;
        myTreeList.Columns[4].Caption = @"State";
        myTreeList.Columns[4].UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
        myTreeList.Columns[4].OptionsColumn.ReadOnly = true;
        myTreeList.Columns[4].OptionsColumn.AllowFocus = false;

        myTreeList.Columns.Add();
        myTreeList.Columns[5].VisibleIndex = 5;
        myTreeList.Columns[5].Width = SystemFonts.DialogFont.Height * 6;
        myTreeList.Columns[5].Caption = @"Check-in Action";
        myTreeList.Columns[5].UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
        myTreeList.Columns[5].ColumnEdit = itemCheckInAction;
        myTreeList.Columns[5].OptionsColumn.AllowFocus = false;

        // Ticking a row fills in its action cell, as handled in treeList_CellValueChanging.
        myTreeList.CellValueChanging += treeList_CellValueChanging;

        myTreeList.OptionsView.ShowRoot = false;
        myTreeList.LookAndFeel.SetStyle3D();
        myTreeList.LookAndFeel.UseWindowsXPTheme = true;
        myTreeList.Dock = DockStyle.Fill;

        //Add to Layout
        myToolStripContainer.ContentPanel.Controls.Add(myTreeList);
      }

      {//Setup myErrorLabel 
        // Labels are visible by default, so this message stays shown until HideError runs after a
        // successful InitializeUI.
        myErrorLabel = new Label()
                       {
                         Text = ERROR_MESSAGE,
                         TextAlign = ContentAlignment.TopLeft,
                         Padding = new Padding(5),
                         AutoSize = true
                       };

        //Add to Controls collection
        Controls.Add(myErrorLabel);
      }

      myQueriesCombobox.SelectedIndexChanged += myQueriesCombobox_SelectedIndexChanged;
      // A drop-down list can't be typed into, so any selected item is one of the QueryPresenter
      // objects added by this class, which the cast in the selection handler relies on.
      myQueriesCombobox.DropDownStyle = ComboBoxStyle.DropDownList;
      mySelectQuery.Click += mySelectQuery_Click;
    }

    /// <summary>
    /// Must be called before InitializeUI; an empty name list throws ArgumentException and leaves
    /// any earlier projects in place.
    /// </summary>
    public void LoadRequiredData([NotNull] IEnumerable<string> targetProjectNames)
    {
      if (targetProjectNames.IsEmpty())
        throw new ArgumentException("Target TFS team projects collection is empty");

      myProjects = myModel.GetProjects(targetProjectNames);
    }

    public void InitializeUI()
    {
      try
      {
        // History GUIDs that are empty or not found in the loaded projects resolve to null and are
        // skipped.
        foreach (var query in myModel.SelectedQueryHistory.Select(ResolveQuery).WhereNotNull())
          AddQuery(query);

        // This only selects an entry already added above; changing the selection fires the
        // combobox handler, which runs the query.
        SelectQuery(myModel.SelectedQueryGUID);
      }
      catch (Exception ex)
      {
        // Any failure, including a GUID matched by more than one stored query, is logged and
        // replaces the grid with the error label.
        Logger.LogExceptionSilently(ex);
        ShowError();
        return;
      }

      HideError();
    }

    /// <summary>
    /// Only ticked rows are passed on, as built by GetResultWorkItems.
    /// </summary>
    public override void SaveParameters(IParametersBag parameters)
    {
      parameters.SetExtraParameter(GetResultWorkItems());
    }

    protected override void UpdateUIIfDelayedCommit(IParametersBag parameters)
    {
    }

    private WorkItemCheckinInfo[] GetResultWorkItems()
    {
      return myTreeList.Nodes.Cast<TreeListNode>()
        .Where(node => (bool)node[0])
        .Select(node =>
                {
                  var workItem = (WorkItem)node.Tag;

                  // Column 5 holds the empty string set by UpdateTree unless the user ticked the
                  // row or picked an action in the combobox.
                  var actionString = ((string)node[5]).Trim();
                  WorkItemCheckinAction action;
                  if (actionString.IsEmpty())
                  {
                    // we expect that user didnot touch mode cell, and its default value is "" (empty string).
                    // do nothin', just inform about this case
                    Logger.LogMessage("[WorkItemsControl] Checkin action string of selected workitem is empty. Used 'None' instead.");
                    action = WorkItemCheckinAction.None;
                  }
                  else
                  {
                    try
                    {
                      // Parsing ignores case, so "associate" still gives
                      // WorkItemCheckinAction.Associate; an unknown name throws ArgumentException,
                      // which is handled below.
                      action = (WorkItemCheckinAction)Enum.Parse(typeof(WorkItemCheckinAction), actionString, true);
                    }
                    catch (ArgumentException error)
                    {
                      Logger.LogExceptionSilently(error);
                      Logger.LogMessage("[WorkItemsControl] Failed to parse checkin action string '{0}'. Used 'None' instead.", actionString);
                      action = WorkItemCheckinAction.None;
                    }
                  }

                  return new WorkItemCheckinInfo(workItem, action);
      }).ToArray();
    }

    [CanBeNull]
    private StoredQuery ResolveQuery(Guid queryGuid)
    {
      if (queryGuid == Guid.Empty || myProjects == null)
        return null;

      // Searches the stored queries of all loaded projects; SingleOrDefault returns null when none
      // match and throws when more than one does.
      return myProjects.SelectMany(project => project.StoredQueries.Cast<StoredQuery>()).SingleOrDefault(query => query.QueryGuid == queryGuid);
    }

    #region UI handlers

    private void mySelectQuery_Click([CanBeNull] object sender, [NotNull] EventArgs e)
    {
      Logger.Catch(() =>
                   {
                     if (myProjects == null)
                       return;//ui is not configured yet

                     // The dialog lists the loaded projects' queries; a cancelled dialog or a null
                     // selection changes nothing.
                     SelectQueryForm form = new SelectQueryForm(myProjects);
                     if (form.ShowDialog(this) != DialogResult.OK) return;
                     AddAndSelectQuery(form.SelectedQuery);
                   });
    }

    private void myQueriesCombobox_SelectedIndexChanged([CanBeNull] object sender, [NotNull] EventArgs e)
    {
      try
      {
        QueryPresenter queryPresenter = (QueryPresenter) myQueriesCombobox.SelectedItem;
        // Storing the GUID here makes this the query reselected by the next InitializeUI.
        myModel.SelectedQueryGUID = queryPresenter.Query.QueryGuid;
        // Runs the query synchronously through the model and rebuilds the grid, which drops any
        // ticks on the previous results.
        UpdateTree(queryPresenter);
        FireWantUpdate();
      }
      catch (TeamFoundationServerException ex)
      {
        // Server errors are shown to the user; any other exception is only logged.
        myMessageBox.Error(ex.Message);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
    #endregion

    #region QueryPresenter

    /// <summary>
    /// Combobox item that wraps a stored query; its text comes from ToString and its equality from
    /// the wrapped query, so a new wrapper of a query already listed counts as present.
    /// </summary>
    private class QueryPresenter
    {
      [NotNull]
      public readonly StoredQuery Query;

      [NotNull]
      public Project Project
      {
        get { return Query.Project; }
      }

      public QueryPresenter([NotNull] StoredQuery query)
      {
        Query = query;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(this, obj)) return true;
        var other = obj as QueryPresenter;
        // Delegates to StoredQuery's own Equals; GetHashCode below is kept consistent with it.
        return other != null && Equals(Query, other.Query);
      }

      public override int GetHashCode()
      {
        return Query.GetHashCode();
      }

      /// <summary>
      /// Combobox text; for example, a query named Active Bugs in project Alpha shows as "Active
      /// Bugs (Alpha)".
      /// </summary>
      public override string ToString()
      {
        return Query.Name + @" (" + Project.Name + @")";
      }
    }

    #endregion

    #region Query

    private void SelectQuery(Guid selectedQueryGuid)
    {
      // An empty GUID means no query has been chosen yet.
      if (selectedQueryGuid == Guid.Empty) return;
      myThreading.ExecuteOrQueue("WorkItemsControl::AddAndSelectQuery", () =>
                                                                        {
                                                                          var selectedQueryPresenter = myQueriesCombobox.SelectedItem as QueryPresenter;
                                                                          // When the query is already selected, returning here
                                                                          // avoids reselecting it and rerunning the query.
                                                                          if (selectedQueryPresenter != null && selectedQueryPresenter.Query.QueryGuid == selectedQueryGuid) return;

                                                                          var existingQueryPresenter = myQueriesCombobox.Items.Cast<QueryPresenter>()
                                                                            .SingleOrDefault(item => item.Query.QueryGuid == selectedQueryGuid);

                                                                          // Only entries already in the combobox can be
                                                                          // selected; a GUID whose query was never added is
                                                                          // ignored.
                                                                          if (existingQueryPresenter == null) return;

                                                                          myQueriesCombobox.SelectedItem = existingQueryPresenter;
                                                                        });
    }

    private void AddQuery([NotNull] StoredQuery query)
    {
      myThreading.ExecuteOrQueue("WorkItemsControl::AddQuery", () =>
                                                               {
                                                                 var toAdd = new QueryPresenter(query);
                                                                 // Contains uses QueryPresenter.Equals, so a query
                                                                 // that is already listed is not added twice.
                                                                 if (!myQueriesCombobox.Items.Contains(toAdd))
                                                                   myQueriesCombobox.Items.Add(toAdd);
                                                               });
    }

    private void AddAndSelectQuery([CanBeNull] StoredQuery query)
    {
      if (query == null) return;
      myThreading.ExecuteOrQueue("WorkItemsControl::AddAndSelectQuery", () =>
                                                                        {
                                                                          var toAddAndSelect = new QueryPresenter(query);
                                                                          if (!myQueriesCombobox.Items.Contains(toAddAndSelect))
                                                                            myQueriesCombobox.Items.Add(toAddAndSelect);

                                                                          // Runs even when the query was already listed, so
                                                                          // picking it in the dialog selects the existing
                                                                          // entry.
                                                                          myQueriesCombobox.SelectedItem = toAddAndSelect;
                                                                        });
    }
    #endregion

    #region Work Item

    private void UpdateTree([NotNull] QueryPresenter queryPresenter)
    {
      var workItems = myModel.QueryWorkItems(queryPresenter.Query.QueryText, queryPresenter.Project.Name);
      // BeginUnboundLoad and EndUnboundLoad bracket the rebuild so the tree list updates once,
      // after all rows are appended.
      myTreeList.BeginUnboundLoad();
      myTreeList.ClearNodes();
      foreach (WorkItem item in workItems)
      {
        // Values follow column order: unticked, type name, id, title, state, empty action; -1 adds
        // the node at root level.
        TreeListNode node = myTreeList.AppendNode(
          new object[]{
                        false, item.Type.Name, item.Id, item.Title,
                        item.State, string.Empty
                      }, -1);
        // GetResultWorkItems reads the WorkItem back from this Tag.
        node.Tag = item;
      }
      myTreeList.EndUnboundLoad();
    }

    private void treeList_CellValueChanging([CanBeNull] object sender, CellValueChangedEventArgs e)
    {
      Logger.Catch(() =>
                   {
                     // Only the checkbox column, at visible index 0, affects the action cell.
                     if (e.Column.VisibleIndex != 0)
                       return;

                     // AllowFocus is a column option, so for every row it follows whichever row
                     // was toggled last.
                     myTreeList.Columns[5].OptionsColumn.AllowFocus = (bool)e.Value;
                     // Ticking a row proposes Associate; unticking clears the action back to the
                     // empty string.
                     if ((bool)e.Value)
                       e.Node[5] = @"Associate";
                     else
                       e.Node[5] = string.Empty;
                   });
    }

    #endregion

    #region UI state

    /// <summary>
    /// Hides the whole toolbar and grid container so that only the error message shows.
    /// </summary>
    private void ShowError()
    {
      myThreading.ExecuteOrQueue("WorkItemsControl::ShowError", () =>
                                                    {
                                                      myToolStripContainer.Visible = false;
                                                      myErrorLabel.Visible = true;
                                                    });
    }

    private void HideError()
    {
      myThreading.ExecuteOrQueue("WorkItemsControl::HideError", () =>
                                                    {
                                                      myToolStripContainer.Visible = true;
                                                      myErrorLabel.Visible = false;
                                                    });
    }
    #endregion

    ///<summary>
    ///Clean up any resources being used.
    ///</summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();

      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof (WorkItemsControl));
      myToolStripContainer = new ToolStripContainer();
      toolStrip1 = new ToolStrip();
      toolStripLabel1 = new ToolStripLabel();
      myQueriesCombobox = new ToolStripComboBox();
      mySelectQuery = new ToolStripButton();
      myToolStripContainer.TopToolStripPanel.SuspendLayout();
      myToolStripContainer.SuspendLayout();
      toolStrip1.SuspendLayout();
      SuspendLayout();
      // 
      // myToolStripContainer
      // 
      myToolStripContainer.BottomToolStripPanelVisible = false;
      // 
      // myToolStripContainer.ContentPanel
      // 
      myToolStripContainer.ContentPanel.BackColor = SystemColors.Control;
      myToolStripContainer.ContentPanel.Size = new Size(539, 282);
      myToolStripContainer.Dock = DockStyle.Fill;
      myToolStripContainer.LeftToolStripPanelVisible = false;
      myToolStripContainer.Location = new Point(0, 0);
      myToolStripContainer.Name = "myToolStripContainer";
      myToolStripContainer.RightToolStripPanelVisible = false;
      myToolStripContainer.Size = new Size(539, 307);
      myToolStripContainer.TabIndex = 0;
      myToolStripContainer.Text = "toolStripContainer1";
      // 
      // myToolStripContainer.TopToolStripPanel
      // 
      myToolStripContainer.TopToolStripPanel.BackColor = SystemColors.Control;
      myToolStripContainer.TopToolStripPanel.Controls.Add(toolStrip1);
      // 
      // toolStrip1
      // 
      toolStrip1.Dock = DockStyle.None;
      toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
      toolStrip1.Items.AddRange(new ToolStripItem[] {
            toolStripLabel1,
            myQueriesCombobox,
            mySelectQuery});
      toolStrip1.Location = new Point(3, 0);
      toolStrip1.Name = "toolStrip1";
      toolStrip1.RenderMode = ToolStripRenderMode.System;
      toolStrip1.Size = new Size(302, 25);
      toolStrip1.TabIndex = 0;
      // 
      // toolStripLabel1
      // 
      toolStripLabel1.Name = "toolStripLabel1";
      toolStripLabel1.Size = new Size(41, 22);
      toolStripLabel1.Text = "&Query:";
      // 
      // myQueriesCombobox
      // 
      myQueriesCombobox.Name = "myQueriesCombobox";
      myQueriesCombobox.Size = new Size(200, 25);
      myQueriesCombobox.ToolTipText = "Select Query";
      // 
      // mySelectQuery
      // 
      mySelectQuery.DisplayStyle = ToolStripItemDisplayStyle.Text;
      mySelectQuery.Image = ((Image)(resources.GetObject("mySelectQuery.Image")));
      mySelectQuery.ImageTransparentColor = Color.Magenta;
      mySelectQuery.Name = "mySelectQuery";
      mySelectQuery.Size = new Size(23, 22);
      mySelectQuery.Text = "&...";
      mySelectQuery.ToolTipText = "Select Query";
      // 
      // WorkItemsControl
      // 
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(myToolStripContainer);
      Name = "WorkItemsControl";
      Size = new Size(539, 307);
      myToolStripContainer.TopToolStripPanel.ResumeLayout(false);
      myToolStripContainer.TopToolStripPanel.PerformLayout();
      myToolStripContainer.ResumeLayout(false);
      myToolStripContainer.PerformLayout();
      toolStrip1.ResumeLayout(false);
      toolStrip1.PerformLayout();
      ResumeLayout(false);
    }
    #endregion

    private IContainer components = null;
    private ToolStripContainer myToolStripContainer;
    private ToolStrip toolStrip1;
    private ToolStripLabel toolStripLabel1;
    /// <summary>
    /// Holds only QueryPresenter objects, each shown with the text from QueryPresenter.ToString.
    /// </summary>
    private ToolStripComboBox myQueriesCombobox;
    private ToolStripButton mySelectQuery;
  }
}
