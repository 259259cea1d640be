using System.Windows.Forms;
using JetBrains.SyneLio.Utils.CustomUI;

namespace JetBrains.SyneLio.VSTS.UI
{
  partial class TFSCommitPageUI
  {
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
          this.myTabs = new JetBrains.SyneLio.Utils.CustomUI.NavigationBarTabControl();
          this.SuspendLayout();
          // 
          // myTabs
          // 
          this.myTabs.Dock = System.Windows.Forms.DockStyle.Fill;
          this.myTabs.Location = new System.Drawing.Point(0, 0);
          this.myTabs.Name = "myTabs";
          this.myTabs.SelectedItem = -1;
          this.myTabs.Size = new System.Drawing.Size(708, 527);
          this.myTabs.TabIndex = 0;
          // 
          // TFSCommitPageUI
          // 
          this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
          this.Controls.Add(this.myTabs);
          this.Name = "TFSCommitPageUI";
          this.Size = new System.Drawing.Size(708, 527);
          this.ResumeLayout(false);
      }

      #endregion

    private NavigationBarTabControl myTabs;

  }
}
