namespace JetBrains.UI.src.Updates.Actions
{
  partial class TestUpdatesXsltDialog
    {
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      /// <summary> 
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
      protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
          components.Dispose();
        }
        base.Dispose(disposing);
      }

      #region Windows Form Designer generated code

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent() {
        this.textBoxXml = new System.Windows.Forms.TextBox();
        this.splitContainer1 = new System.Windows.Forms.SplitContainer();
        this.textBoxXslt = new System.Windows.Forms.TextBox();
        this.textBoxUrl = new System.Windows.Forms.TextBox();
        this.buttonGo = new System.Windows.Forms.Button();
        this.textBoxLocalData = new System.Windows.Forms.TextBox();
        this.buttonTestDialog = new System.Windows.Forms.Button();
        this.splitContainer1.Panel1.SuspendLayout();
        this.splitContainer1.Panel2.SuspendLayout();
        this.splitContainer1.SuspendLayout();
        this.SuspendLayout();
        // 
        // textBoxXml
        // 
        this.textBoxXml.Dock = System.Windows.Forms.DockStyle.Fill;
        this.textBoxXml.Location = new System.Drawing.Point(0, 0);
        this.textBoxXml.Multiline = true;
        this.textBoxXml.Name = "textBoxXml";
        this.textBoxXml.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        this.textBoxXml.Size = new System.Drawing.Size(517, 379);
        this.textBoxXml.TabIndex = 1;
        this.textBoxXml.WordWrap = false;
        // 
        // splitContainer1
        // 
        this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.splitContainer1.Location = new System.Drawing.Point(12, 39);
        this.splitContainer1.Name = "splitContainer1";
        // 
        // splitContainer1.Panel1
        // 
        this.splitContainer1.Panel1.Controls.Add(this.textBoxXslt);
        // 
        // splitContainer1.Panel2
        // 
        this.splitContainer1.Panel2.Controls.Add(this.textBoxXml);
        this.splitContainer1.Size = new System.Drawing.Size(1025, 379);
        this.splitContainer1.SplitterDistance = 504;
        this.splitContainer1.TabIndex = 2;
        // 
        // textBoxXslt
        // 
        this.textBoxXslt.Dock = System.Windows.Forms.DockStyle.Fill;
        this.textBoxXslt.Location = new System.Drawing.Point(0, 0);
        this.textBoxXslt.Multiline = true;
        this.textBoxXslt.Name = "textBoxXslt";
        this.textBoxXslt.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        this.textBoxXslt.Size = new System.Drawing.Size(504, 379);
        this.textBoxXslt.TabIndex = 2;
        this.textBoxXslt.WordWrap = false;
        // 
        // textBoxUrl
        // 
        this.textBoxUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.textBoxUrl.Location = new System.Drawing.Point(12, 12);
        this.textBoxUrl.Name = "textBoxUrl";
        this.textBoxUrl.Size = new System.Drawing.Size(865, 20);
        this.textBoxUrl.TabIndex = 3;
        // 
        // buttonGo
        // 
        this.buttonGo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonGo.Location = new System.Drawing.Point(883, 10);
        this.buttonGo.Name = "buttonGo";
        this.buttonGo.Size = new System.Drawing.Size(72, 23);
        this.buttonGo.TabIndex = 4;
        this.buttonGo.Text = "Go";
        this.buttonGo.UseVisualStyleBackColor = true;
        this.buttonGo.Click += new System.EventHandler(this.buttonGo_Click);
        // 
        // textBoxLocalData
        // 
        this.textBoxLocalData.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.textBoxLocalData.Location = new System.Drawing.Point(15, 424);
        this.textBoxLocalData.Multiline = true;
        this.textBoxLocalData.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        this.textBoxLocalData.Name = "textBoxLocalData";
        this.textBoxLocalData.Size = new System.Drawing.Size(1019, 220);
        this.textBoxLocalData.TabIndex = 5;
        // 
        // buttonTestDialog
        // 
        this.buttonTestDialog.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonTestDialog.Location = new System.Drawing.Point(965, 10);
        this.buttonTestDialog.Name = "buttonTestDialog";
        this.buttonTestDialog.Size = new System.Drawing.Size(72, 23);
        this.buttonTestDialog.TabIndex = 6;
        this.buttonTestDialog.Text = "Dialog";
        this.buttonTestDialog.UseVisualStyleBackColor = true;
        this.buttonTestDialog.Click += new System.EventHandler(this.buttonTestDialog_Click);
        // 
        // TestUpdatesXsltDialog
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1049, 656);
        this.Controls.Add(this.buttonTestDialog);
        this.Controls.Add(this.textBoxLocalData);
        this.Controls.Add(this.buttonGo);
        this.Controls.Add(this.textBoxUrl);
        this.Controls.Add(this.splitContainer1);
        this.Name = "TestUpdatesXsltDialog";
        this.Text = "TestUpdatesXsltDialog";
        this.splitContainer1.Panel1.ResumeLayout(false);
        this.splitContainer1.Panel1.PerformLayout();
        this.splitContainer1.Panel2.ResumeLayout(false);
        this.splitContainer1.Panel2.PerformLayout();
        this.splitContainer1.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      #endregion

      private System.Windows.Forms.TextBox textBoxXml;
      private System.Windows.Forms.SplitContainer splitContainer1;
      private System.Windows.Forms.TextBox textBoxXslt;
      private System.Windows.Forms.TextBox textBoxUrl;
      private System.Windows.Forms.Button buttonGo;
      private System.Windows.Forms.TextBox textBoxLocalData;
      private System.Windows.Forms.Button buttonTestDialog;
    }
}
