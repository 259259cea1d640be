/*
 * Lists the loaded plugins in a modal dialog, one row each, and lets the user switch each plugin
 * on or off. The constructor fills the tree list from the plugin manager and stores each Plugin in
 * its row's Tag. Moving the focus to another row shows that plugin's description below the list.
 * Only the check box column opens an editor, and each toggle is committed to the row right away.
 * When OK is pressed, the checked states are written back to the plugins; Cancel closes the dialog
 * without writing anything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using JetBrains.Application;
using JetBrains.Application.PluginSupport;
namespace JetBrains.UI.Application.PluginSupport
{
  public class PluginsTableForm : Form
  {
    public PluginsTableForm()
    {
      InitializeComponent();

      Icon = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductIcon;

      // The appends are batched between Begin and EndUnboundLoad.
      myTreeList.BeginUnboundLoad();

      // Without a plugin manager the list stays empty and the description is cleared.
      var pluginManager = PlatformObsoleteStatics.Instance.TryGetComponent<PluginManager>();

      if (pluginManager != null)
        foreach (var plugin in pluginManager.Plugins)
        {
          // Values must follow column order: Active, PluginName, Version, Vendor. Version shows
          // the components the plugin version defines, for example 1.2.0.0.
          var node = myTreeList.AppendNode(new object[]
            {
              plugin.IsEnabled.Value,
              plugin.Presentation.Title,
              plugin.Presentation.Version.ToString(),
              plugin.Presentation.Vendor
            }, null);
          
          // Rows are flat: no child nodes are ever added. HasChildren set to false keeps
          // ShowButtons from drawing an expand button on any row.
          node.StateImageIndex = 0;
          node.HasChildren = false;
          // The description and the OK handler read the Plugin back from Tag.
          node.Tag = plugin;
        }

      myTreeList.EndUnboundLoad();
      myTreeList.FocusedNodeChanged += MyTreeList_OnFocusedNodeChanged;
      // This sets the first description, because the handler is attached only after loading.
      UpdateDescription();
    }

    private void MyTreeList_OnFocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e)
    {
      UpdateDescription();
    }

    /// <summary>
    /// Runs once from the constructor and again on every focus change. It replaces the placeholder
    /// text "textBox1" set in InitializeComponent, and clears the box when no row has focus.
    /// </summary>
    private void UpdateDescription()
    {
      var focusedNode = myTreeList.FocusedNode;
      
      if (focusedNode == null)
      {
        myDescriptionBox.Text = "";
        return;
      }

      var plugin = (Plugin)focusedNode.Tag;
      string pluginDescription = (string) plugin.Presentation.Description;
      myDescriptionBox.Text = pluginDescription ?? "";
    }

    /// <summary>
    /// Builds the controls. OK and Cancel carry DialogResult values, so either button closes the
    /// dialog with that result; the OK Click handler runs before the dialog closes.
    /// </summary>
    private void InitializeComponent()
    {
      this.myOkButton = new System.Windows.Forms.Button();
      this.myCancelButton = new System.Windows.Forms.Button();
      this.myDescriptionBox = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.myTreeList = new DevExpress.XtraTreeList.TreeList();
      this.Active = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.repositoryItemCheckEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
      this.PluginName = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.Version = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      this.Vendor = new DevExpress.XtraTreeList.Columns.TreeListColumn();
      ((System.ComponentModel.ISupportInitialize)(this.myTreeList)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).BeginInit();
      this.SuspendLayout();
      // 
      // myOkButton
      // 
      this.myOkButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.myOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.myOkButton.Location = new System.Drawing.Point(328, 376);
      this.myOkButton.Name = "myOkButton";
      this.myOkButton.TabIndex = 1;
      this.myOkButton.Text = "OK";
      this.myOkButton.Click += new System.EventHandler(this.myOkButton_Click);
      // 
      // myCancelButton
      // 
      this.myCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.myCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.myCancelButton.Location = new System.Drawing.Point(408, 376);
      this.myCancelButton.Name = "myCancelButton";
      this.myCancelButton.TabIndex = 2;
      this.myCancelButton.Text = "Cancel";
      // 
      // myDescriptionBox
      // 
      this.myDescriptionBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.myDescriptionBox.Location = new System.Drawing.Point(8, 264);
      this.myDescriptionBox.Multiline = true;
      this.myDescriptionBox.Name = "myDescriptionBox";
      this.myDescriptionBox.ReadOnly = true;
      this.myDescriptionBox.Size = new System.Drawing.Size(472, 104);
      this.myDescriptionBox.TabIndex = 3;
      this.myDescriptionBox.Text = "textBox1";
      // 
      // label1
      // 
      this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.label1.Location = new System.Drawing.Point(8, 248);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(304, 16);
      this.label1.TabIndex = 4;
      this.label1.Text = "Plugin description:";
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(8, 8);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(328, 16);
      this.label2.TabIndex = 5;
      this.label2.Text = "Available plugins:";
      // 
      // myTreeList
      // 
      this.myTreeList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.myTreeList.Columns.AddRange(new TreeListColumn[] {
            this.Active,
            this.PluginName,
            this.Version,
            this.Vendor});
      this.myTreeList.Location = new System.Drawing.Point(8, 24);
      this.myTreeList.Name = "myTreeList";
      this.myTreeList.RepositoryItems.AddRange(new RepositoryItem[] {
            this.repositoryItemCheckEdit1});
      this.myTreeList.Size = new System.Drawing.Size(472, 216);
      this.myTreeList.Styles.AddReplace("FocusedCell", new DevExpress.Utils.ViewStyle("FocusedCell", "TreeList", new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204))), "FocusedRow", DevExpress.Utils.StyleOptions.StyleEnabled, true, false, false, DevExpress.Utils.HorzAlignment.Default, DevExpress.Utils.VertAlignment.Center, null, System.Drawing.SystemColors.Highlight, System.Drawing.SystemColors.HighlightText));
      this.myTreeList.TabIndex = 6;
      this.myTreeList.Text = "treeList1";
      this.myTreeList.OptionsView.AutoWidth = true;
      this.myTreeList.OptionsView.ShowButtons = true;
      this.myTreeList.OptionsView.ShowColumns = true;
      this.myTreeList.OptionsView.ShowVertLines = false;
      this.myTreeList.OptionsView.ShowHorzLines = false;
      this.myTreeList.OptionsView.ShowIndicator = false;
      this.myTreeList.OptionsView.ShowRoot = false;
      this.myTreeList.OptionsView.ShowFocusedFrame = false;
      this.myTreeList.OptionsSelection.EnableAppearanceFocusedCell = false;
      this.myTreeList.OptionsSelection.EnableAppearanceFocusedRow = true;
      this.myTreeList.ShowingEditor += new System.ComponentModel.CancelEventHandler(this.myTreeList_ShowingEditor);
      // 
      // Active
      // 
      this.Active.ColumnEdit = this.repositoryItemCheckEdit1;
      this.Active.FieldName = "treeListColumn1";
      this.Active.Name = "Active";
      this.Active.OptionsColumn.FixedWidth = true;
      this.Active.OptionsColumn.AllowFocus = true;
      this.Active.VisibleIndex = 0;
      this.Active.Width = 20;
      // 
      // repositoryItemCheckEdit1
      // 
      this.repositoryItemCheckEdit1.AutoHeight = false;
      this.repositoryItemCheckEdit1.Name = "repositoryItemCheckEdit1";
      this.repositoryItemCheckEdit1.CheckedChanged += new System.EventHandler(this.repositoryItemCheckEdit1_CheckedChanged);
      // 
      // PluginName
      // 
      this.PluginName.Caption = "Plugin";
      this.PluginName.FieldName = "treeListColumn1";
      this.PluginName.Name = "PluginName";
      this.PluginName.OptionsColumn.AllowSize = true;
      this.PluginName.OptionsColumn.AllowSort = true;
      this.PluginName.OptionsColumn.ReadOnly = true;
      this.PluginName.OptionsColumn.AllowFocus = true;
      this.PluginName.VisibleIndex = 1;
      this.PluginName.Width = 530;
      // 
      // Version
      // 
      this.Version.Caption = "Version";
      this.Version.FieldName = "treeListColumn1";
      this.Version.Name = "Version";
      this.Version.OptionsColumn.AllowMove = true;
      this.Version.OptionsColumn.AllowSize = true;
      this.Version.OptionsColumn.AllowSort = true;
      this.Version.OptionsColumn.ReadOnly = true;
      this.Version.OptionsColumn.FixedWidth = true;
      this.Version.OptionsColumn.AllowFocus = true;
      this.Version.OptionsColumn.ShowInCustomizationForm = true;
      this.Version.OptionsColumn.AllowMoveToCustomizationForm = true;
      this.Version.VisibleIndex = 2;
      this.Version.Width = 100;
      // 
      // Vendor
      // 
      this.Vendor.Caption = "Vendor";
      this.Vendor.FieldName = "treeListColumn1";
      this.Vendor.Name = "Vendor";
      this.Vendor.OptionsColumn.AllowMove = true;
      this.Vendor.OptionsColumn.AllowSize = true;
      this.Vendor.OptionsColumn.AllowSort = true;
      this.Vendor.OptionsColumn.ReadOnly = true;
      this.Vendor.OptionsColumn.FixedWidth = true;
      this.Vendor.OptionsColumn.AllowFocus = true;
      this.Vendor.OptionsColumn.ShowInCustomizationForm = true;
      this.Vendor.OptionsColumn.AllowMoveToCustomizationForm = true;
      this.Vendor.VisibleIndex = 3;
      this.Vendor.Width = 100;
      // 
      // PluginsTableForm
      // 
      this.AcceptButton = this.myOkButton;
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.CancelButton = this.myCancelButton;
      this.ClientSize = new System.Drawing.Size(488, 406);
      this.Controls.Add(this.myTreeList);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.myDescriptionBox);
      this.Controls.Add(this.myCancelButton);
      this.Controls.Add(this.myOkButton);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(384, 280);
      this.Name = "PluginsTableForm";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Plugins";
      ((System.ComponentModel.ISupportInitialize)(this.myTreeList)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).EndInit();
      this.ResumeLayout(false);

    }

    private void myTreeList_ShowingEditor(object sender, CancelEventArgs e)
    {
      // Only the check box column can be edited.
      if (myTreeList.FocusedColumn != Active)
        e.Cancel = true;
    }

    private void repositoryItemCheckEdit1_CheckedChanged(object sender, EventArgs e)
    {
      // The toggle is posted at once, so the node value matches the check box.
      myTreeList.PostEditor();
    }

    private void myOkButton_Click(object sender, EventArgs e)
    {
      // Nodes holds only root-level rows. Every plugin row is appended with a null parent, so this
      // loop visits all of them.
      foreach (TreeListNode node in myTreeList.Nodes)
      {
        var plugin = (Plugin)node.Tag;
        object enable = node.GetValue(Active);
        // Non-bool values leave the plugin unchanged. Changes apply only on OK, so Cancel discards
        // them.
        if (enable is bool)
          plugin.IsEnabled.Value = (bool)enable;
      }
    }

    private System.Windows.Forms.Button myOkButton;
    private System.Windows.Forms.Button myCancelButton;
    private System.Windows.Forms.TextBox myDescriptionBox;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private DevExpress.XtraTreeList.TreeList myTreeList;
    private TreeListColumn PluginName;
    /// <summary>
    /// This column is the key for the editor check in ShowingEditor and for GetValue in the OK
    /// handler.
    /// </summary>
    private TreeListColumn Active;
    private RepositoryItemCheckEdit repositoryItemCheckEdit1;
    private TreeListColumn Version;
    private TreeListColumn Vendor;
  }
}
