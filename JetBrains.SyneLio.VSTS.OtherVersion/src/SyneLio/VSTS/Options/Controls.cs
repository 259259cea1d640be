/*
 * Builds the Team Foundation Server page of the options dialog and its content control. The page
 * constructor picks one of three contents: a no-solution banner when no solution is given, an
 * italic error label when resolving the workspace throws, or a TfsOptionsViewControl filled from
 * the workspace. ValidatePage and OnOk act only when the content is that view control. Validation
 * asks the control whether support is enabled without a workspace and lets the user turn support
 * off, while OnOk copies the check box into the solution's ITfsSettings. The view control shows
 * read-only workspace details, or a banner in their place when the workspace is null.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using Microsoft.TeamFoundation.VersionControl.Client;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Options;
using JetBrains.UI.RichText;
using JetBrains.Util;
using Control=System.Windows.Forms.Control;
using MessageBox=JetBrains.Util.MessageBox;
using JetBrains.UI.CrossFramework;

namespace JetBrains.SyneLio.VSTS.Options
{
  [OptionsPage("TFS.Settings", "Team Foundation Server", typeof(UnnamedThemedIcons.TfsProject), ParentId = "RemoteRun.SourceControl")]
  internal class TfsOptionsPage : IOptionsPage
  {
    /// <summary>
    /// Matches the identifier given in the OptionsPage attribute and is what Id returns.
    /// </summary>
    private const string ID = "TFS.Settings";
    /// <summary>
    /// Stays null when no solution is given; it is only read once Control holds a
    /// TfsOptionsViewControl, which is built only when a solution exists.
    /// </summary>
    private readonly ITfsSettings mySettings;

    public TfsOptionsPage(ISolution solution, FontsManager fontsManager)
    {
      if (solution == null)
      {
        Control = JetBrains.UI.Options.Helpers.Controls.CreateNoSolutionCueBanner();
        return;
      }

      TfsWorkspaceLocator locator = solution.GetComponent<TfsWorkspaceLocator>();
      mySettings = solution.GetComponent<ITfsSettings>();

      Workspace workspace;
      try
      {
        // A null workspace is not an error here: it is passed on, and the view control shows its
        // no-workspace banner instead of details.
        workspace = locator.GetWorkspace();
      }
      catch (Exception e)
      {
        // The failure is logged and shown inline so the page still opens; with a label as content,
        // OnOk and ValidatePage find no view control and simply succeed.
        Logger.LogExceptionSilently(e);
        Control = new JetBrains.UI.Controls.RichTextLabel(new RichText(string.Format("Failed to resolve TFS workspace.\n{0}", e.Message), new TextStyle(FontStyle.Italic)));
        return;
      }

      var ctrl = new TfsOptionsViewControl(workspace, mySettings);
      JetBrains.SyneLio.Utils.CustomUI.UIUtil.InitializeOptionsPageContent(ctrl, fontsManager);
      Control = ctrl;
    }

    #region IOptionsPage Members

    public EitherControl Control { get; private set; }

    public string Id
    {
      get { return ID; }
    }

    public bool OnOk()
    {
      // Control is null only if the constructor left it unset; accepting without any work keeps
      // the dialog from failing.
      if (Control == null)
        return true;
      var ctrl = Control.Control as TfsOptionsViewControl;
      if (ctrl != null)
        mySettings.SupportEnabled = ctrl.SupportEnabled;
      return true;
    }

    public bool ValidatePage()
    {
      if (Control == null)
        return true;
      var ctrl = Control.Control as TfsOptionsViewControl;
      if (ctrl == null)
        return true;
      string validationResult = ctrl.ValidateSettings();
      // An empty string means the checked state and workspace agree, so the page passes.
      if (StringUtil.IsEmpty(validationResult))
        return true;
      // On OK the check box is cleared and true is returned, so a later OnOk stores support as
      // disabled; Cancel returns false and nothing changes.
      string text = string.Format("{0}\n\n{1}", validationResult, "Press Ok if you whould you like to disable Team Foundation Server support, or Cancel to change current settings.");
      DialogBoxCommandId result = MessageBox.ShowMessageBox(text, MbButton.MB_OKCANCEL, MbIcon.MB_ICONEXCLAMATION);
      if (result == DialogBoxCommandId.IDOK)
        ctrl.SupportEnabled = false;
      return result == DialogBoxCommandId.IDOK;
    }

    #endregion
  }

  /// <summary>
  /// SupportEnabled reads and writes the check box directly, so edits reach the stored settings
  /// only when the page copies them in OnOk.
  /// </summary>
  public class TfsOptionsViewControl : UserControl, ITfsSettings
  {
    [CanBeNull] private readonly Workspace myWorkspace;
    [NotNull] private readonly ITfsSettings mySettings;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.CheckBox myEnableCB;
    private System.Windows.Forms.GroupBox myWorkspaceGB;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.TextBox myNameTB;
    private System.Windows.Forms.TextBox myComputerTB;
    private System.Windows.Forms.TextBox myOwnerTB;
    private System.Windows.Forms.TextBox myServerTB;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.TextBox myCommentTB;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.TextBox myMappingsTB;
    private System.Windows.Forms.Panel myContentHolder;

    public TfsOptionsViewControl()
    {
    }

    public TfsOptionsViewControl([CanBeNull] Workspace workspace, [NotNull] ITfsSettings settings)
    {
      myWorkspace = workspace;
      mySettings = settings;
      // The child controls must exist before either branch below fills or hides them.
      InitializeComponent();
      if (myWorkspace == null)
      {
        // With no workspace the details group is hidden and a banner filling the content holder
        // takes its place.
        myWorkspaceGB.Visible = false;
        myContentHolder.Controls.Add(CreateNoWorkspaceBanner());
      }
      else
      {
        myWorkspaceGB.Visible = true;

        myNameTB.Text = myWorkspace.Name;
        myServerTB.Text = myWorkspace.VersionControlServer.TeamFoundationServer.Uri.ToString();
        myOwnerTB.Text = myWorkspace.OwnerName;
        myComputerTB.Text = myWorkspace.Computer;
        myCommentTB.Text = myWorkspace.Comment;
        // One line per working folder, joined by newlines; for example a folder of type Map from
        // '$/Proj' to 'C:\src' becomes "(Map) '$/Proj' -> 'C:\src'".
        myMappingsTB.Text = StringUtil.Join(myWorkspace.Folders.Select(folder => string.Format("({0}) '{1}' -> '{2}'", folder.Type, folder.ServerItem, folder.LocalItem)), Environment.NewLine);
      }

      // The check box starts from the stored flag whether or not a workspace was found, which is
      // what lets ValidateSettings detect an enabled setting with no workspace.
      myEnableCB.Checked = mySettings.SupportEnabled;
    }

    public string ValidateSettings()
    {
      // An error arises only for the pairing of checked support and a null workspace; either a
      // workspace or an unchecked box yields an empty string.
      if (myWorkspace != null || !SupportEnabled)
        return string.Empty;
      return "Couldn't locate current Team Foundation Server workspace.";
    }

    public bool SupportEnabled
    {
      get { return myEnableCB.Checked; }
      set { myEnableCB.Checked = value; }
    }

    /// <summary>
    /// Docked to fill so the message takes the space of the hidden details group.
    /// </summary>
    private static Control CreateNoWorkspaceBanner()
    {
      return new JetBrains.UI.Controls.RichTextLabel(new RichText("Couldn't locate current Team Foundation Server workspace.", new TextStyle(FontStyle.Italic))) {Dock = DockStyle.Fill};
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      myEnableCB = new System.Windows.Forms.CheckBox();
      myWorkspaceGB = new System.Windows.Forms.GroupBox();
      myMappingsTB = new System.Windows.Forms.TextBox();
      label6 = new System.Windows.Forms.Label();
      myCommentTB = new System.Windows.Forms.TextBox();
      label5 = new System.Windows.Forms.Label();
      myComputerTB = new System.Windows.Forms.TextBox();
      myOwnerTB = new System.Windows.Forms.TextBox();
      myServerTB = new System.Windows.Forms.TextBox();
      myNameTB = new System.Windows.Forms.TextBox();
      label4 = new System.Windows.Forms.Label();
      label3 = new System.Windows.Forms.Label();
      label2 = new System.Windows.Forms.Label();
      label1 = new System.Windows.Forms.Label();
      myContentHolder = new System.Windows.Forms.Panel();
      myWorkspaceGB.SuspendLayout();
      myContentHolder.SuspendLayout();
      SuspendLayout();
      // 
      // myEnableCB
      // 
      myEnableCB.AutoSize = true;
      myEnableCB.Location = new System.Drawing.Point(4, 4);
      myEnableCB.Name = "myEnableCB";
      myEnableCB.Size = new System.Drawing.Size(217, 17);
      myEnableCB.TabIndex = 0;
      myEnableCB.Text = "Enable Team Foundation Server support";
      myEnableCB.UseVisualStyleBackColor = true;
      // 
      // myWorkspaceGB
      // 
      myWorkspaceGB.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
      myWorkspaceGB.Controls.Add(myMappingsTB);
      myWorkspaceGB.Controls.Add(label6);
      myWorkspaceGB.Controls.Add(myCommentTB);
      myWorkspaceGB.Controls.Add(label5);
      myWorkspaceGB.Controls.Add(myComputerTB);
      myWorkspaceGB.Controls.Add(myOwnerTB);
      myWorkspaceGB.Controls.Add(myServerTB);
      myWorkspaceGB.Controls.Add(myNameTB);
      myWorkspaceGB.Controls.Add(label4);
      myWorkspaceGB.Controls.Add(label3);
      myWorkspaceGB.Controls.Add(label2);
      myWorkspaceGB.Controls.Add(label1);
      myWorkspaceGB.Location = new System.Drawing.Point(3, 3);
      myWorkspaceGB.Name = "myWorkspaceGB";
      myWorkspaceGB.Size = new System.Drawing.Size(406, 283);
      myWorkspaceGB.TabIndex = 1;
      myWorkspaceGB.TabStop = false;
      myWorkspaceGB.Text = "Current workspace details:";
      // 
      // myMappingsTB
      // 
      myMappingsTB.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myMappingsTB.Location = new System.Drawing.Point(10, 206);
      myMappingsTB.Multiline = true;
      myMappingsTB.Name = "myMappingsTB";
      myMappingsTB.ReadOnly = true;
      myMappingsTB.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      myMappingsTB.Size = new System.Drawing.Size(390, 68);
      myMappingsTB.TabIndex = 11;
      // 
      // label6
      // 
      label6.AutoSize = true;
      label6.Location = new System.Drawing.Point(9, 188);
      label6.Name = "label6";
      label6.Size = new System.Drawing.Size(84, 13);
      label6.TabIndex = 10;
      label6.Text = "Working folders:";
      // 
      // myCommentTB
      // 
      myCommentTB.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myCommentTB.Location = new System.Drawing.Point(10, 143);
      myCommentTB.Multiline = true;
      myCommentTB.Name = "myCommentTB";
      myCommentTB.ReadOnly = true;
      myCommentTB.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      myCommentTB.Size = new System.Drawing.Size(390, 40);
      myCommentTB.TabIndex = 9;
      // 
      // label5
      // 
      label5.AutoSize = true;
      label5.Location = new System.Drawing.Point(9, 124);
      label5.Name = "label5";
      label5.Size = new System.Drawing.Size(54, 13);
      label5.TabIndex = 8;
      label5.Text = "Comment:";
      // 
      // myComputerTB
      // 
      myComputerTB.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myComputerTB.Location = new System.Drawing.Point(67, 95);
      myComputerTB.Name = "myComputerTB";
      myComputerTB.ReadOnly = true;
      myComputerTB.Size = new System.Drawing.Size(333, 20);
      myComputerTB.TabIndex = 7;
      // 
      // myOwnerTB
      // 
      myOwnerTB.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myOwnerTB.Location = new System.Drawing.Point(67, 69);
      myOwnerTB.Name = "myOwnerTB";
      myOwnerTB.ReadOnly = true;
      myOwnerTB.Size = new System.Drawing.Size(333, 20);
      myOwnerTB.TabIndex = 6;
      // 
      // myServerTB
      // 
      myServerTB.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myServerTB.Location = new System.Drawing.Point(67, 43);
      myServerTB.Name = "myServerTB";
      myServerTB.ReadOnly = true;
      myServerTB.Size = new System.Drawing.Size(333, 20);
      myServerTB.TabIndex = 5;
      // 
      // myNameTB
      // 
      myNameTB.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myNameTB.Location = new System.Drawing.Point(67, 17);
      myNameTB.Name = "myNameTB";
      myNameTB.ReadOnly = true;
      myNameTB.Size = new System.Drawing.Size(333, 20);
      myNameTB.TabIndex = 4;
      // 
      // label4
      // 
      label4.AutoSize = true;
      label4.Location = new System.Drawing.Point(8, 98);
      label4.Name = "label4";
      label4.Size = new System.Drawing.Size(55, 13);
      label4.TabIndex = 3;
      label4.Text = "Computer:";
      // 
      // label3
      // 
      label3.AutoSize = true;
      label3.Location = new System.Drawing.Point(22, 72);
      label3.Name = "label3";
      label3.Size = new System.Drawing.Size(41, 13);
      label3.TabIndex = 2;
      label3.Text = "Owner:";
      // 
      // label2
      // 
      label2.AutoSize = true;
      label2.Location = new System.Drawing.Point(22, 46);
      label2.Name = "label2";
      label2.Size = new System.Drawing.Size(41, 13);
      label2.TabIndex = 1;
      label2.Text = "Server:";
      // 
      // label1
      // 
      label1.AutoSize = true;
      label1.Location = new System.Drawing.Point(25, 20);
      label1.Name = "label1";
      label1.Size = new System.Drawing.Size(38, 13);
      label1.TabIndex = 0;
      label1.Text = "Name:";
      // 
      // myContentHolder
      // 
      myContentHolder.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
      myContentHolder.Controls.Add(myWorkspaceGB);
      myContentHolder.Location = new System.Drawing.Point(4, 27);
      myContentHolder.Name = "myContentHolder";
      myContentHolder.Size = new System.Drawing.Size(412, 295);
      myContentHolder.TabIndex = 2;
      // 
      // TfsOptionsViewControl
      // 
      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      Controls.Add(myContentHolder);
      Controls.Add(myEnableCB);
      Name = "TfsOptionsViewControl";
      Size = new System.Drawing.Size(419, 322);
      myWorkspaceGB.ResumeLayout(false);
      myWorkspaceGB.PerformLayout();
      myContentHolder.ResumeLayout(false);
      ResumeLayout(false);
      PerformLayout();
    }
    #endregion
  }
}
