using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace JetBrains.SyneLio.VSTS.Options
{
  partial class TfsOptionsViewControl
  {
    private IContainer components;
    private CheckBox myEnableCB;
    private GroupBox myWorkspaceGB;
    private Label label1;
    private Label label3;
    private Label label2;
    private Label label4;
    private TextBox myNameTB;
    private TextBox myComputerTB;
    private TextBox myOwnerTB;
    private TextBox myServerTB;
    private Label label5;
    private TextBox myCommentTB;
    private Label label6;
    private TextBox myMappingsTB;
    private Panel myContentHolder;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      myEnableCB = new CheckBox();
      myWorkspaceGB = new GroupBox();
      myMappingsTB = new TextBox();
      label6 = new Label();
      myCommentTB = new TextBox();
      label5 = new Label();
      myComputerTB = new TextBox();
      myOwnerTB = new TextBox();
      myServerTB = new TextBox();
      myNameTB = new TextBox();
      label4 = new Label();
      label3 = new Label();
      label2 = new Label();
      label1 = new Label();
      myContentHolder = new Panel();
      myWorkspaceGB.SuspendLayout();
      myContentHolder.SuspendLayout();
      SuspendLayout();
      // 
      // myEnableCB
      // 
      myEnableCB.AutoSize = true;
      myEnableCB.Location = new Point(4, 4);
      myEnableCB.Name = "myEnableCB";
      myEnableCB.Size = new Size(217, 17);
      myEnableCB.TabIndex = 0;
      myEnableCB.Text = "Enable Team Foundation Server support";
      myEnableCB.UseVisualStyleBackColor = true;
      // 
      // myWorkspaceGB
      // 
      myWorkspaceGB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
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
      myWorkspaceGB.Location = new Point(3, 3);
      myWorkspaceGB.Name = "myWorkspaceGB";
      myWorkspaceGB.Size = new Size(406, 283);
      myWorkspaceGB.TabIndex = 1;
      myWorkspaceGB.TabStop = false;
      myWorkspaceGB.Text = "Current workspace details:";
      // 
      // myMappingsTB
      // 
      myMappingsTB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myMappingsTB.Location = new Point(10, 206);
      myMappingsTB.Multiline = true;
      myMappingsTB.Name = "myMappingsTB";
      myMappingsTB.ReadOnly = true;
      myMappingsTB.ScrollBars = ScrollBars.Vertical;
      myMappingsTB.Size = new Size(390, 68);
      myMappingsTB.TabIndex = 11;
      // 
      // label6
      // 
      label6.AutoSize = true;
      label6.Location = new Point(9, 188);
      label6.Name = "label6";
      label6.Size = new Size(84, 13);
      label6.TabIndex = 10;
      label6.Text = "Working folders:";
      // 
      // myCommentTB
      // 
      myCommentTB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myCommentTB.Location = new Point(10, 143);
      myCommentTB.Multiline = true;
      myCommentTB.Name = "myCommentTB";
      myCommentTB.ReadOnly = true;
      myCommentTB.ScrollBars = ScrollBars.Vertical;
      myCommentTB.Size = new Size(390, 40);
      myCommentTB.TabIndex = 9;
      // 
      // label5
      // 
      label5.AutoSize = true;
      label5.Location = new Point(9, 124);
      label5.Name = "label5";
      label5.Size = new Size(54, 13);
      label5.TabIndex = 8;
      label5.Text = "Comment:";
      // 
      // myComputerTB
      // 
      myComputerTB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myComputerTB.Location = new Point(67, 95);
      myComputerTB.Name = "myComputerTB";
      myComputerTB.ReadOnly = true;
      myComputerTB.Size = new Size(333, 20);
      myComputerTB.TabIndex = 7;
      // 
      // myOwnerTB
      // 
      myOwnerTB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myOwnerTB.Location = new Point(67, 69);
      myOwnerTB.Name = "myOwnerTB";
      myOwnerTB.ReadOnly = true;
      myOwnerTB.Size = new Size(333, 20);
      myOwnerTB.TabIndex = 6;
      // 
      // myServerTB
      // 
      myServerTB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myServerTB.Location = new Point(67, 43);
      myServerTB.Name = "myServerTB";
      myServerTB.ReadOnly = true;
      myServerTB.Size = new Size(333, 20);
      myServerTB.TabIndex = 5;
      // 
      // myNameTB
      // 
      myNameTB.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myNameTB.Location = new Point(67, 17);
      myNameTB.Name = "myNameTB";
      myNameTB.ReadOnly = true;
      myNameTB.Size = new Size(333, 20);
      myNameTB.TabIndex = 4;
      // 
      // label4
      // 
      label4.AutoSize = true;
      label4.Location = new Point(8, 98);
      label4.Name = "label4";
      label4.Size = new Size(55, 13);
      label4.TabIndex = 3;
      label4.Text = "Computer:";
      // 
      // label3
      // 
      label3.AutoSize = true;
      label3.Location = new Point(22, 72);
      label3.Name = "label3";
      label3.Size = new Size(41, 13);
      label3.TabIndex = 2;
      label3.Text = "Owner:";
      // 
      // label2
      // 
      label2.AutoSize = true;
      label2.Location = new Point(22, 46);
      label2.Name = "label2";
      label2.Size = new Size(41, 13);
      label2.TabIndex = 1;
      label2.Text = "Server:";
      // 
      // label1
      // 
      label1.AutoSize = true;
      label1.Location = new Point(25, 20);
      label1.Name = "label1";
      label1.Size = new Size(38, 13);
      label1.TabIndex = 0;
      label1.Text = "Name:";
      // 
      // myContentHolder
      // 
      myContentHolder.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      myContentHolder.Controls.Add(myWorkspaceGB);
      myContentHolder.Location = new Point(4, 27);
      myContentHolder.Name = "myContentHolder";
      myContentHolder.Size = new Size(412, 295);
      myContentHolder.TabIndex = 2;
      // 
      // TfsOptionsViewControl
      // 
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(myContentHolder);
      Controls.Add(myEnableCB);
      Name = "TfsOptionsViewControl";
      Size = new Size(419, 322);
      myWorkspaceGB.ResumeLayout(false);
      myWorkspaceGB.PerformLayout();
      myContentHolder.ResumeLayout(false);
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
