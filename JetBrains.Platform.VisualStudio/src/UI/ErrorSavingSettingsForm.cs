/*
 * Modal dialog shown when settings cannot be written, offering three ways out. The text box shows
 * the Path and ErrorMessage values. Retry calls TrySaveFunction and closes with OK when it returns
 * null or empty; otherwise it shows the returned message. Save to different file lets the user
 * pick a file and passes its stream to WriteAction, while Drop changes closes with Ignore. Both
 * delegates must be set before the buttons are used.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.VsIntegration.UI
{
  public class ErrorSavingSettingsForm : Form
  {
    private FileSystemPath myPath = FileSystemPath.Empty;
    private string myErrorMessage = string.Empty;
    private Action<Stream> myWriteAction;
    private Func<string> mySaveFunction;
    private Button myDropChangesButton;
    private Button mySaveToDifferentLocationButton;
    private Button myRetryButton;
    private TextBox myTextBox;

    public Func<string> TrySaveFunction
    {
      set { mySaveFunction = value; }
    }

    public Action<Stream> WriteAction
    {
      set { myWriteAction = value; }
    }

    public string ErrorMessage
    {
      set
      {
        // Null becomes empty so the formatted text never holds a null part, and the text box
        // refreshes at once.
        myErrorMessage = value ?? string.Empty;
        UpdateTextBox();
      }
    }

    public FileSystemPath Path
    {
      set
      {
        myPath = value ?? FileSystemPath.Empty;
        UpdateTextBox();
      }
    }

    public ErrorSavingSettingsForm(IApplicationDescriptor applicationDescriptor)
    {
      InitializeComponent();
      Icon = applicationDescriptor.ProductIcon;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      // The window's close button leaves DialogResult as Cancel for a modal form, so this blocks
      // closing until one of the three buttons sets another result.
      if (DialogResult == DialogResult.Cancel)
        e.Cancel = true;
    }

    private void UpdateTextBox()
    {
      myTextBox.Text = string.Format("Error writing to file '{0}'.\r\n{1}", myPath, myErrorMessage);
    }

    private void OnSaveToClick(object sender, EventArgs e)
    {
      var saveFileDialog = new SaveFileDialog
                             {
                               Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*",
                               FilterIndex = 1,
                               RestoreDirectory = true,
                               InitialDirectory = myPath.Directory.FullPath
                             };
      if (saveFileDialog.ShowDialog() != DialogResult.OK)
        return;

      try
      {
        using (Stream stream = saveFileDialog.OpenFile())
          myWriteAction(stream);

        // Setting DialogResult on a modal form closes it; this line runs only if the write action
        // returned without throwing.
        DialogResult = DialogResult.OK;
      }
      catch (IOException ex)
      {
        // I/O and security failures keep the dialog open with their message shown; other
        // exceptions leave the handler.
        ErrorMessage = ExceptionRenderer.RenderException(ex).Message;
      }
      catch (SecurityException ex)
      {
        ErrorMessage = ExceptionRenderer.RenderException(ex).Message;
      }
    }

    private void OnRetryClick(object sender, EventArgs e)
    {
      string result = mySaveFunction();
      // An empty or null result means the save succeeded; any other text is treated as a new error
      // message.
      if (string.IsNullOrEmpty(result))
      {
        DialogResult = DialogResult.OK;
        return;
      }

      ErrorMessage = result;
    }

    #region Windows Form Designer generated code

    /// <summary>
    ///   Required designer variable.
    /// </summary>
    private IContainer components = null;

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
      myDropChangesButton = new Button();
      mySaveToDifferentLocationButton = new Button();
      myRetryButton = new Button();
      myTextBox = new TextBox();
      SuspendLayout();
      // 
      // myDropChangesButton
      // 
      myDropChangesButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      myDropChangesButton.DialogResult = DialogResult.Ignore;
      myDropChangesButton.Location = new System.Drawing.Point(333, 67);
      myDropChangesButton.Name = "myDropChangesButton";
      myDropChangesButton.Size = new System.Drawing.Size(120, 23);
      myDropChangesButton.TabIndex = 3;
      myDropChangesButton.Text = "&Drop changes";
      myDropChangesButton.UseVisualStyleBackColor = true;
      // 
      // mySaveToDifferentLocationButton
      // 
      mySaveToDifferentLocationButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      mySaveToDifferentLocationButton.Location = new System.Drawing.Point(207, 67);
      mySaveToDifferentLocationButton.Name = "mySaveToDifferentLocationButton";
      mySaveToDifferentLocationButton.Size = new System.Drawing.Size(120, 23);
      mySaveToDifferentLocationButton.TabIndex = 2;
      mySaveToDifferentLocationButton.Text = "&Save to different file";
      mySaveToDifferentLocationButton.UseVisualStyleBackColor = true;
      mySaveToDifferentLocationButton.Click += OnSaveToClick;
      // 
      // myRetryButton
      // 
      myRetryButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      myRetryButton.Location = new System.Drawing.Point(81, 67);
      myRetryButton.Name = "myRetryButton";
      myRetryButton.Size = new System.Drawing.Size(120, 23);
      myRetryButton.TabIndex = 1;
      myRetryButton.Text = "&Retry";
      myRetryButton.UseVisualStyleBackColor = true;
      myRetryButton.Click += OnRetryClick;
      // 
      // myTextBox
      // 
      myTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      myTextBox.BackColor = System.Drawing.SystemColors.ButtonFace;
      myTextBox.BorderStyle = BorderStyle.None;
      myTextBox.Location = new System.Drawing.Point(12, 12);
      myTextBox.Multiline = true;
      myTextBox.Name = "myTextBox";
      myTextBox.ReadOnly = true;
      myTextBox.Size = new System.Drawing.Size(431, 44);
      myTextBox.TabIndex = 3;
      myTextBox.Text =
        "Error writing to \"C:\\Workspaces\\sample\\SampleSolution\\SampleSolution.resharper\".\r\nFile can not be made writable.";
      // 
      // ErrorSavingSettingsForm
      // 
      AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new System.Drawing.Size(455, 102);
      MinimizeBox = false;
      MaximizeBox = false;
      Controls.Add(myTextBox);
      Controls.Add(myRetryButton);
      Controls.Add(mySaveToDifferentLocationButton);
      Controls.Add(myDropChangesButton);
      FormBorderStyle = FormBorderStyle.Sizable;
      MinimumSize = new System.Drawing.Size(450, 120);
      Name = "ErrorSavingSettingsForm";
      Text = "Error saving solution settings";
      TopMost = true;
      ResumeLayout(false);
      PerformLayout();
    }

    #endregion
  }
}
