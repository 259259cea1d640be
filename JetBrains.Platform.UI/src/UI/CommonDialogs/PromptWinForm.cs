/*
 * A modal single-line text prompt in Windows Forms. The constructor checks its arguments, fills in
 * the title, icon, label and default text, and hooks the form validators so the OK button is
 * enabled only while the worst severity is at most Warning. An optional validator function turns
 * its message into an Error. ShowDialog reports whether OK closed the form, and Value reads the
 * entered text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.RichText;
using JetBrains.Util;


namespace JetBrains.UI.CommonDialogs
{
  public class PromptWinForm : Form
  {
    [CanBeNull]
    private readonly IWin32Window myParentWindow;

    private IContainer components = null;
    private TextBox myTextBox;
    private Button myCancelButton;
    private Button myOkButton;
    private Label myLabel;


    public string Value
    {
      get { return myTextBox.Text; }
    }

    public PromptWinForm(
      [CanBeNull] IWin32Window parentWindow,
      [NotNull] string title,
      [NotNull] string label,
      [NotNull] string defaultValue,
      [CanBeNull] Func<string, string> validator,
      [NotNull] IApplicationDescriptor product,
      [NotNull] WindowsMessageHookManager windowsMessageHookManager,
      [NotNull] FormValidators formvalidators
      )
    {
      // Empty strings are rejected here as well as null, with the same exception type; only the
      // default value may be empty.
      if(string.IsNullOrEmpty(title))
        throw new ArgumentNullException("title");
      if(string.IsNullOrEmpty(label))
        throw new ArgumentNullException("label");
      if(defaultValue==null)
        throw new ArgumentNullException("defaultValue");
      if(product==null)
        throw new ArgumentNullException("product");
      if(windowsMessageHookManager==null)
        throw new ArgumentNullException("windowsMessageHookManager");
      if(formvalidators==null)
        throw new ArgumentNullException("formvalidators");

      InitializeComponent();
      Text = title;
      Icon = product.ProductIcon;
      myParentWindow = parentWindow;

      myLabel.Text = label;
      myTextBox.Text = defaultValue;

      formvalidators.GetOrCreate(this).SeverityChanged +=
        (sender, e) => myOkButton.Enabled = e.New <= ValidatorSeverity.Warning;
      if(validator!=null)
        formvalidators.GetOrCreate(this).Validators.Add(
          ValidatorFactory.CreateTextValidator(
            myTextBox,
            arg =>
              {
                string message = validator(arg);
                // A non-null message marks the text invalid as an Error, which disables OK; null
                // means valid, with empty text.
                return message != null ?
                  new JetTuple<ValidatorSeverity, RichText.RichText>(ValidatorSeverity.Error, new RichText.RichText(message)) :
                  new JetTuple<ValidatorSeverity, RichText.RichText>(ValidatorSeverity.None, RichText.RichText.Empty);
              },
            windowsMessageHookManager));
    }

    public bool ShowDialog()
    {
      // Closing by Cancel, Escape or the window close box gives false.
      return ShowDialog(myParentWindow) == DialogResult.OK;
    }

    protected override void Dispose(bool disposing)
    {
      if(disposing && (components!=null))
        components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      myTextBox = new TextBox();
      myCancelButton = new Button();
      myOkButton = new Button();
      myLabel = new Label();
      SuspendLayout();
      // 
      // myTextBox
      // 
      myTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myTextBox.Location = new Point(107, 12);
      myTextBox.Name = "myTextBox";
      myTextBox.Size = new Size(247, 20);
      myTextBox.TabIndex = 0;
      // 
      // myCancelButton
      // 
      myCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      myCancelButton.DialogResult = DialogResult.Cancel;
      myCancelButton.Location = new Point(279, 38);
      myCancelButton.Name = "myCancelButton";
      myCancelButton.Size = new Size(75, 23);
      myCancelButton.TabIndex = 1;
      myCancelButton.Text = "Cancel";
      myCancelButton.UseVisualStyleBackColor = true;
      // 
      // myOkButton
      // 
      myOkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      myOkButton.DialogResult = DialogResult.OK;
      myOkButton.Location = new Point(198, 38);
      myOkButton.Name = "myOkButton";
      myOkButton.Size = new Size(75, 23);
      myOkButton.TabIndex = 2;
      myOkButton.Text = "OK";
      myOkButton.UseVisualStyleBackColor = true;
      // 
      // myLabel
      // 
      myLabel.AutoSize = true;
      myLabel.Location = new Point(12, 15);
      myLabel.Name = "myLabel";
      myLabel.Size = new Size(35, 13);
      myLabel.TabIndex = 3;
      myLabel.Text = "label1";
      // 
      // PromptWinForm
      // 
      AcceptButton = myOkButton;
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      CancelButton = myCancelButton;
      ClientSize = new Size(366, 68);
      MinimumSize = new Size(366, 68);
      ShowInTaskbar = false;
      Controls.Add(myLabel);
      Controls.Add(myOkButton);
      Controls.Add(myCancelButton);
      Controls.Add(myTextBox);
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "PromptWinForm";
      SizeGripStyle = SizeGripStyle.Hide;
      StartPosition = FormStartPosition.CenterParent;
      Text = "PromptWinForm";
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
