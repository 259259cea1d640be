using System.ComponentModel;

namespace JetBrains.UI.Application.License
{
    partial class EvaluationFeedbackControl
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.myCancelButton = new System.Windows.Forms.Button();
            this.mySubmitButton = new System.Windows.Forms.Button();
            this.myWebBrowser = new JetBrains.UI.Application.License.JetWebBrowser();
            this.SuspendLayout();
            this.myCancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.myCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.myCancelButton.Location = new System.Drawing.Point(498, 293);
            this.myCancelButton.Name = "myCancelButton";
            this.myCancelButton.Size = new System.Drawing.Size(101, 23);
            this.myCancelButton.TabIndex = 2;
            this.myCancelButton.Text = "Cancel";
            this.myCancelButton.UseVisualStyleBackColor = true;
            this.mySubmitButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.mySubmitButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.mySubmitButton.Location = new System.Drawing.Point(391, 293);
            this.mySubmitButton.Name = "mySubmitButton";
            this.mySubmitButton.Size = new System.Drawing.Size(101, 23);
            this.mySubmitButton.TabIndex = 1;
            this.mySubmitButton.Text = "Submit Feedback";
            this.mySubmitButton.UseVisualStyleBackColor = true;
            this.myWebBrowser.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.myWebBrowser.Location = new System.Drawing.Point(3, 3);
            this.myWebBrowser.Name = "myWebBrowser";
            this.myWebBrowser.Size = new System.Drawing.Size(596, 284);
            this.myWebBrowser.TabIndex = 3;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.myWebBrowser);
            this.Controls.Add(this.mySubmitButton);
            this.Controls.Add(this.myCancelButton);
            this.Name = "EvaluationFeedbackControl";
            this.Size = new System.Drawing.Size(599, 316);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button myCancelButton;
        private System.Windows.Forms.Button mySubmitButton;
        private JetWebBrowser myWebBrowser;
    }
}
