/*
 * A Windows Forms dialog that shows one product action whose shortcut collides with Visual Studio
 * bindings, lists the conflicting Visual Studio commands, and lets the user pick which binding to
 * keep. The caller fills it through SetShortcut, SetAction and SetVsActions. SetAction builds a
 * message with bolded key parts, and SetVsActions fills a three-column list. DoLayout fits the
 * message label to its wrapped text and moves the list to match. It runs after each message change
 * and on every layout pass. Once the dialog closes, Result and ApplyToAll report the choice made
 * with the radio buttons and the check box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.CommonControls.Controls;
using JetBrains.UI.CommonControls.Utils;
using JetBrains.UI.Controls;
using JetBrains.UI.RichText;
using JetBrains.Util;
using System.Drawing.Drawing2D;

namespace JetBrains.VsIntegration.ActionManagement {
  /// <summary>
  /// Dialog shown when an extension shortcut collides with Visual Studio bindings; the caller reads
  /// Result and ApplyToAll after it closes.
  /// </summary>
  public class VsConflictingShortcutForm : Form {
    /// <summary>
    /// Each non-NONE value matches one radio button. USE_VS_AND_CUSTOMIZE is the third one, whose
    /// labels say the Visual Studio shortcuts are restored, the keyboard customization dialog is
    /// shown and the command id is copied to the clipboard.
    /// </summary>
    public enum UseShortcutResult {
      NONE,
      USE_RESHARPER,
      USE_VS,
      USE_VS_AND_CUSTOMIZE
    }

    /// <summary>
    /// SetVsActions replaces this list as a whole, so the empty list set here only lasts until that
    /// call.
    /// </summary>
    private List<VsCommand> myVSActions = new List<VsCommand>();
    /// <summary>
    /// Maps the checked radio button to a choice; NONE only when no radio is checked, which the
    /// designer default (first radio checked) avoids.
    /// </summary>
    public UseShortcutResult Result {
      get {
        return
          myUseReSharperRadio.Checked ? UseShortcutResult.USE_RESHARPER : myUseVSRadio.Checked ? UseShortcutResult.USE_VS : myConfigureRadio.Checked ? UseShortcutResult.USE_VS_AND_CUSTOMIZE : UseShortcutResult.NONE;
      }
    }

    /// <summary>
    /// Comes from the check box labelled to apply the choice to all of the product's shortcuts.
    /// </summary>
    public bool ApplyToAll {
      get { return myApplyAll.Checked; }
    }

    private ActionShortcut myShortcut;
    /// <summary>
    /// Must be called before SetAction, which reads the stored shortcut to build its message.
    /// </summary>
    public void SetShortcut(ActionShortcut value) {
      myShortcut = value;
    }

    /// <summary>
    /// Builds one sentence naming the shortcut, the action's main-menu location and its Visual
    /// Studio command name. It bolds those pieces and puts the sentence into the message label.
    /// </summary>
    public void SetAction(IExecutableAction value) {
      var text = new RichTextBlock();

      // An explicitly set shortcut wins; otherwise the action's current binding from the shortcut
      // manager is shown.
      var shortcut = (myShortcut != null)
                       ? ShortcutUtil.GetBindingsString(myShortcut)
                       : JetBrains.UI.ActionSystem.ActionManager.ShortcutManagerEx.GetShortcutString(myShortcutManager, value);
      string location = myVsActionManager.GetLocationInMainMenu(value);
      string vsShortcut = VsCommandActionManager.GetVsCommandName(value, myVsActionManager, myVsCmdNameMapping);
      var prodName = myApplicationDescriptor.ProductName;
      string resharperAction;
      // An action with no main-menu location is described by its command name alone, without the
      // parenthesized form.
      if (location == "")
        resharperAction = "Shortcut " + shortcut + " mapped to " + prodName + " action " + vsShortcut + " conflicts with the following Visual Studio shortcuts:";
      else
        resharperAction = "Shortcut " + shortcut + " mapped to " + prodName + " action " + location + " (" + vsShortcut + ")" + " conflicts with the following Visual Studio shortcuts:";

      RichText shortcutAndActionText = resharperAction;
      // IndexOf bolds only the first occurrence; if the shortcut text also appears earlier in the
      // sentence, the wrong span is styled.
      shortcutAndActionText.SetStyle(FontStyle.Bold, resharperAction.IndexOf(shortcut), shortcut.Length);
      shortcutAndActionText.SetStyle(FontStyle.Bold, resharperAction.IndexOf(vsShortcut), vsShortcut.Length);
      if (location != "")
        shortcutAndActionText.SetStyle(FontStyle.Bold, resharperAction.IndexOf(location), location.Length);

      text.Add(shortcutAndActionText);
      myTextLabel.RichTextBlock = text;

      // The message height changes with its text, so the list below must be re-laid out.
      DoLayout();
    }

    /// <summary>
    /// Clears the list and adds one row per command, holding its command name, its bindings string
    /// and its scope.
    /// </summary>
    internal void SetVsActions(List<VsCommand> value) {
      myVSActions = value;
      myVsActionsList.Items.Clear();
      myVSActions.ForEach(action =>
                            {
                              // Starts as null rather than "<FAIL>", so a failed or null name
                              // lookup can be detected below.
                              string action_str = null;
                              string shortcut_str = "<FAIL>";
                              string special_str = "<FAIL>";
                              // Each lookup is guarded separately so one failing field leaves
                              // "<FAIL>" in its column instead of dropping the row.
                              Logger.CatchIgnore(() => action_str = VsCommandHelpers.VsCommandIDToVsCommandName(action.CommandID, myVsCmdNameMapping));
                              Logger.CatchIgnore(() => shortcut_str = ShortcutUtil.GetBindingsString(action.Shortcut.Shortcut));
                              Logger.CatchIgnore(() => special_str = action.Shortcut.Scope);
                              // Rows whose command name could not be resolved are skipped
                              // entirely.
                              if (action_str == null) return;

                              var item = myVsActionsList.Items.Add(action_str);
                              item.SubItems.Add(shortcut_str);
                              item.SubItems.Add(special_str);
                            });
    }

    private readonly IVsCmdNameMapping myVsCmdNameMapping;
    private readonly VsActionManager myVsActionManager;
    private readonly IShortcutManager myShortcutManager;
    private readonly IApplicationDescriptor myApplicationDescriptor;

    /// <summary>
    /// The descriptor must reach InitializeComponent, because the product name is formatted into
    /// the title and several captions there.
    /// </summary>
    public VsConflictingShortcutForm(IVsCmdNameMapping vsCmdNameMapping, IApplicationDescriptor applicationDescriptor, IMainWindow mainWindow, VsActionManager vsActionManager, IShortcutManager shortcutManager) {
      InitializeComponent(applicationDescriptor);

      Icon = applicationDescriptor.ProductIcon;
      // Centers using the designer size, so this must come after InitializeComponent.
      Bounds = ControlUtil.CenterInMainWindow(Size, mainWindow);
      myVsCmdNameMapping = vsCmdNameMapping;
      myVsActionManager = vsActionManager;
      myShortcutManager = shortcutManager;
      myApplicationDescriptor = applicationDescriptor;
    }

    /// <summary>
    /// The label is anchored only top-left, so its width follows the client width only through
    /// DoLayout, for example after the user resizes the dialog.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent) {
      base.OnLayout(levent);
      DoLayout();
    }

    /// <summary>
    /// Shrinks or grows the message label to fit its wrapped text and shifts the list by the same
    /// amount, keeping the gap between them.
    /// </summary>
    private void DoLayout()
    {
      // An unbounded height lets the preferred size report the full wrapped height at the
      // available width. For a 470-wide client area with a 14-pixel margin on each side, that
      // width is 442.
      Size labelSize = myTextLabel.GetPreferredSize(new Size(ClientSize.Width - myTextLabel.Margin.Horizontal, Int32.MaxValue));
      // Positive when the label shrinks; the list then moves up and gets taller by that many
      // pixels, negative means the opposite.
      int extraLabelHeight = myTextLabel.Height - labelSize.Height;
      myTextLabel.Height = labelSize.Height;
      myTextLabel.Width = ClientSize.Width - myTextLabel.Margin.Horizontal;
      myTextLabel.Top = myTextLabel.Margin.Top;
      myTextLabel.Left = myTextLabel.Margin.Left;
      // For example, if the label shrinks from its designer height of 58 to 30, the difference is
      // 28. The list's top then goes from 77 to 49 and its height from 116 to 144.
      myVsActionsList.Top -= extraLabelHeight;
      myVsActionsList.Height += extraLabelHeight;
      // The first column takes whatever width the fixed Shortcut and Scope columns leave, e.g. 443
      // - (130 + 85) = 228 before borders.
      myVsActionsList.Columns[0].Width = myVsActionsList.ClientRectangle.Width - (myVsActionsList.Columns[1].Width + myVsActionsList.Columns[2].Width);
    }

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private IContainer components = null;
    private Button myCancelButton;
    private CheckBox myApplyAll;
    private RichTextLabel myTextLabel;
    private Label label1;
    private RadioButton myUseReSharperRadio;
    private Label label2;
    private RadioButton myUseVSRadio;
    private Label label3;
    private RadioButton myConfigureRadio;
    private Label label4;
    private Button myOKButton;
    private Label label5;
    private ListView myVsActionsList;
    private ColumnHeader columnHeader1;
    private ColumnHeader columnHeader2;
    private ColumnHeader columnHeader3;

    /// <summary>
    /// Designer layout for a 470×404 client area with a minimum size of 478×350. The first radio
    /// starts checked, OK and Cancel are the accept and cancel buttons, and the placeholder label
    /// text is replaced by SetAction.
    /// </summary>
    private void InitializeComponent(IApplicationDescriptor applicationDescriptor)
    {
      this.myCancelButton = new System.Windows.Forms.Button();
      this.myApplyAll = new System.Windows.Forms.CheckBox();
      this.label1 = new System.Windows.Forms.Label();
      this.myUseReSharperRadio = new System.Windows.Forms.RadioButton();
      this.label2 = new System.Windows.Forms.Label();
      this.myUseVSRadio = new System.Windows.Forms.RadioButton();
      this.label3 = new System.Windows.Forms.Label();
      this.myConfigureRadio = new System.Windows.Forms.RadioButton();
      this.label4 = new System.Windows.Forms.Label();
      this.myOKButton = new System.Windows.Forms.Button();
      this.label5 = new System.Windows.Forms.Label();
      this.myTextLabel = new JetBrains.UI.Controls.RichTextLabel();
      this.myVsActionsList = new System.Windows.Forms.ListView();
      this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
      this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
      this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
      this.SuspendLayout();
      // 
      // myCancelButton
      // 
      this.myCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.myCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.myCancelButton.Location = new System.Drawing.Point(383, 367);
      this.myCancelButton.Name = "myCancelButton";
      this.myCancelButton.Size = new System.Drawing.Size(75, 23);
      this.myCancelButton.TabIndex = 12;
      this.myCancelButton.Text = "Cancel";
      this.myCancelButton.UseVisualStyleBackColor = true;
      // 
      // myApplyAll
      // 
      this.myApplyAll.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.myApplyAll.AutoSize = true;
      this.myApplyAll.Location = new System.Drawing.Point(15, 344);
      this.myApplyAll.Name = "myApplyAll";
      this.myApplyAll.Size = new System.Drawing.Size(177, 17);
      this.myApplyAll.TabIndex = 10;
      this.myApplyAll.Text = string.Format("&Apply to all {0} shortcuts", applicationDescriptor.ProductName);
      this.myApplyAll.UseVisualStyleBackColor = true;
      // 
      // label1
      // 
      this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 203);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(127, 13);
      this.label1.TabIndex = 2;
      this.label1.Text = "What do you want to do?";
      // 
      // myUseReSharperRadio
      // 
      this.myUseReSharperRadio.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.myUseReSharperRadio.AutoSize = true;
      this.myUseReSharperRadio.Checked = true;
      this.myUseReSharperRadio.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
      this.myUseReSharperRadio.Location = new System.Drawing.Point(28, 219);
      this.myUseReSharperRadio.Name = "myUseReSharperRadio";
      this.myUseReSharperRadio.Size = new System.Drawing.Size(166, 17);
      this.myUseReSharperRadio.TabIndex = 3;
      this.myUseReSharperRadio.TabStop = true;
      this.myUseReSharperRadio.Text = string.Format("&Use {0} command", applicationDescriptor.ProductName);
      this.myUseReSharperRadio.UseVisualStyleBackColor = true;
      // 
      // label2
      // 
      this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(46, 239);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(209, 13);
      this.label2.TabIndex = 4;
      this.label2.Text = "Visual Studio shortcuts will not be available";
      // 
      // myUseVSRadio
      // 
      this.myUseVSRadio.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.myUseVSRadio.AutoSize = true;
      this.myUseVSRadio.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
      this.myUseVSRadio.Location = new System.Drawing.Point(28, 255);
      this.myUseVSRadio.Name = "myUseVSRadio";
      this.myUseVSRadio.Size = new System.Drawing.Size(188, 17);
      this.myUseVSRadio.TabIndex = 5;
      this.myUseVSRadio.TabStop = true;
      this.myUseVSRadio.Text = "Use &Visual Studio commands";
      this.myUseVSRadio.UseVisualStyleBackColor = true;
      // 
      // label3
      // 
      this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(46, 275);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(187, 13);
      this.label3.TabIndex = 6;
      this.label3.Text = "Visual Studio shortcuts will be restored";
      // 
      // myConfigureRadio
      // 
      this.myConfigureRadio.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.myConfigureRadio.AutoSize = true;
      this.myConfigureRadio.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
      this.myConfigureRadio.Location = new System.Drawing.Point(28, 291);
      this.myConfigureRadio.Name = "myConfigureRadio";
      this.myConfigureRadio.Size = new System.Drawing.Size(200, 17);
      this.myConfigureRadio.TabIndex = 7;
      this.myConfigureRadio.TabStop = true;
      this.myConfigureRadio.Text = string.Format("&Configure {0} command", applicationDescriptor.ProductName);
      this.myConfigureRadio.UseVisualStyleBackColor = true;
      // 
      // label4
      // 
      this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.label4.AutoSize = true;
      this.label4.Location = new System.Drawing.Point(46, 311);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(419, 13);
      this.label4.TabIndex = 8;
      this.label4.Text = "Visual Studio shortcuts will be restored and keyboard customization dialog will be" +
          " shown.";
      // 
      // myOKButton
      // 
      this.myOKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.myOKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.myOKButton.Location = new System.Drawing.Point(300, 367);
      this.myOKButton.Name = "myOKButton";
      this.myOKButton.Size = new System.Drawing.Size(75, 23);
      this.myOKButton.TabIndex = 11;
      this.myOKButton.Text = "OK";
      this.myOKButton.UseVisualStyleBackColor = true;
      // 
      // label5
      // 
      this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.label5.AutoSize = true;
      this.label5.Location = new System.Drawing.Point(46, 324);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(243, 13);
      this.label5.TabIndex = 9;
      this.label5.Text = string.Format("{0} command id will be copied to clipboard", applicationDescriptor.ProductName);
      // 
      // myTextLabel
      // 
      this.myTextLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
      this.myTextLabel.BackColor = System.Drawing.SystemColors.Control;
      this.myTextLabel.Margin = new System.Windows.Forms.Padding(14);
      this.myTextLabel.Name = "myTextLabel";
      this.myTextLabel.Size = new System.Drawing.Size(444, 58);
      this.myTextLabel.TabIndex = 0;
      this.myTextLabel.TabStop = false;
      this.myTextLabel.Text = "vhwehwhgowiehgoiwh";
      // 
      // myVsActionsList
      // 
      this.myVsActionsList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | (System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
      this.myVsActionsList.AutoArrange = false;
      this.myVsActionsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
      this.myVsActionsList.FullRowSelect = true;
      this.myVsActionsList.GridLines = true;
      this.myVsActionsList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
      this.myVsActionsList.HideSelection = false;
      this.myVsActionsList.Location = new System.Drawing.Point(15, 77);
      this.myVsActionsList.MultiSelect = false;
      this.myVsActionsList.Name = "myVsActionsList";
      this.myVsActionsList.ShowGroups = false;
      this.myVsActionsList.Size = new System.Drawing.Size(443, 116);
      this.myVsActionsList.TabIndex = 1;
      this.myVsActionsList.UseCompatibleStateImageBehavior = false;
      this.myVsActionsList.View = System.Windows.Forms.View.Details;
      // 
      // columnHeader1
      // 
      this.columnHeader1.Text = "Command";
      this.columnHeader1.Width = 220;
      // 
      // columnHeader2
      // 
      this.columnHeader2.Text = "Shortcut";
      this.columnHeader2.Width = 130;
      // 
      // columnHeader3
      // 
      this.columnHeader3.Text = "Scope";
      this.columnHeader3.Width = 85;
      // 
      // VsConflictingShortcutForm
      // 
      this.AcceptButton = this.myOKButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.myCancelButton;
      this.ClientSize = new System.Drawing.Size(470, 404);
      this.Controls.Add(this.myVsActionsList);
      this.Controls.Add(this.label5);
      this.Controls.Add(this.myOKButton);
      this.Controls.Add(this.label4);
      this.Controls.Add(this.myConfigureRadio);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.myUseVSRadio);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.myUseReSharperRadio);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.myTextLabel);
      this.Controls.Add(this.myApplyAll);
      this.Controls.Add(this.myCancelButton);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(478, 350);
      this.Name = "VsConflictingShortcutForm";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
      this.Text = string.Format("{0} Shortcut Conflict", applicationDescriptor.ProductName);
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
