using System.ComponentModel;

namespace JetBrains.UI.Application.License
{
    partial class EvaluationExpirationControl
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
            this.myContinueButton = new System.Windows.Forms.Button();
            this.myEnterLicenseButton = new System.Windows.Forms.Button();
            this.myPurchaseButton = new System.Windows.Forms.Button();
            this.myWebBrowser = new JetBrains.UI.Application.License.JetWebBrowser();
            this.SuspendLayout();
            this.myContinueButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.myContinueButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.myContinueButton.Location = new System.Drawing.Point(313, 152);
            this.myContinueButton.Name = "myContinueButton";
            this.myContinueButton.Size = new System.Drawing.Size(112, 23);
            this.myContinueButton.TabIndex = 2;
            this.myContinueButton.Text = "Continue Evaluation";
            this.myContinueButton.UseVisualStyleBackColor = true;
            this.myEnterLicenseButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.myEnterLicenseButton.Location = new System.Drawing.Point(197, 152);
            this.myEnterLicenseButton.Name = "myEnterLicenseButton";
            this.myEnterLicenseButton.Size = new System.Drawing.Size(112, 23);
            this.myEnterLicenseButton.TabIndex = 3;
            this.myEnterLicenseButton.Text = "&Enter License";
            this.myEnterLicenseButton.UseVisualStyleBackColor = true;
            this.myPurchaseButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.myPurchaseButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.myPurchaseButton.Location = new System.Drawing.Point(78, 152);
            this.myPurchaseButton.Name = "myPurchaseButton";
            this.myPurchaseButton.Size = new System.Drawing.Size(113, 23);
            this.myPurchaseButton.TabIndex = 4;
            this.myPurchaseButton.Text = "&Purchase";
            this.myPurchaseButton.UseVisualStyleBackColor = true;
            this.myWebBrowser.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.myWebBrowser.Location = new System.Drawing.Point(0, 0);
            this.myWebBrowser.Name = "myWebBrowser";
            this.myWebBrowser.Size = new System.Drawing.Size(425, 146);
            this.myWebBrowser.TabIndex = 5;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.myWebBrowser);
            this.Controls.Add(this.myPurchaseButton);
            this.Controls.Add(this.myEnterLicenseButton);
            this.Controls.Add(this.myContinueButton);
            this.Name = "EvaluationExpirationControl";
            this.Size = new System.Drawing.Size(425, 175);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button myContinueButton;
        private System.Windows.Forms.Button myEnterLicenseButton;
        private System.Windows.Forms.Button myPurchaseButton;
        private JetWebBrowser myWebBrowser;
    }
}
