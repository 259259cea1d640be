/*
 * A form that previews an export file, which must already be written, and lets the user copy its
 * text to the clipboard or copy the file to a chosen path. The constructor picks the save-dialog
 * filter from the format, sets the title and points the embedded browser at the data file. The
 * Save button stays disabled until the path box holds usable text. Saving copies the data file and
 * closes with OK. If the copy throws, the error is shown and the dialog stays open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application;
using JetBrains.UI.Controls.Browser;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  internal class ExportTreeViewDialog : Form
  {
    private Label mySaveLabel;
    private Label myPreviewLabel;
    private TextBox myFileNameTextbox;
    private Button myBrowseButton;
    private WebBrowser myPreviewArea;
    private Button myCloseButton;
    private Button myCopyToClipboardButton;
    private Button mySaveToFileButton;
    private readonly Container components;
    private readonly ExportTreeViewFormat myExportFormat;
    private readonly FileSystemPath myDataFile;
    private readonly string myDefaultTitle;
    private readonly string myFilter;

    public ExportTreeViewDialog(IApplicationDescriptor product, string title, ExportTreeViewFormat exportFormat, FileSystemPath dataFile)
    {
      InitializeComponent();
      // Only Xml and Html get their own filters; Text and any other value get the text filter.
      switch (exportFormat)
      {
        case ExportTreeViewFormat.Xml:
          myFilter = "Xml files (*.xml)|*.xml|All files (*.*)|*.*";
          break;
        case ExportTreeViewFormat.Html:
          myFilter = "Html files (*.htm)|*.htm|All files (*.*)|*.*";
          break;
        default:
          myFilter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
          break;
      }
      Icon = product.ProductIcon;
      Text = string.Format("Export {0}", title);
      myExportFormat = exportFormat;
      myDataFile = dataFile;
      myDefaultTitle = title;
      // The preview loads the data file by its path, so the file has to exist before the dialog is
      // built.
      myPreviewArea.Navigate(dataFile.FullPath);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    private void myFileNameTextbox_TextChanged(object sender, EventArgs e)
    {
      var text = myFileNameTextbox.Text;
      // Only checks the characters: "out.txt" enables Save, while an empty box or a name
      // containing one of FileSystemDefinition.InvalidPathChars disables it. Whether the folder
      // exists is not checked.
      mySaveToFileButton.Enabled = !string.IsNullOrEmpty(text) && text.IndexOfAny(FileSystemDefinition.InvalidPathChars) == -1;
    }

    private void mySaveToFileButton_Click(object sender, EventArgs e)
    {
      try
      {
        myDataFile.CopyFile(new FileSystemPath(myFileNameTextbox.Text), true);
        DialogResult = DialogResult.OK;
        Close();
      }
      catch (Exception ex)
      {
        // Any exception is reported here and the dialog stays open, so the user can try another
        // path.
        JetBrains.Util.MessageBox.ShowError(string.Format("Error when trying to save results to file\n{0}", ex.Message));
      }
    }

    private void myCopyToClipboardButton_Click(object sender, EventArgs e)
    {
      // The file is read again from disk on every click, and its whole text goes to the clipboard.
      Clipboard.SetText(myDataFile.ReadAllText());
    }

    private void myCloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void myBrowseButton_Click(object sender, EventArgs e)
    {
      using (var dialog = new SaveFileDialog())
      {
          dialog.Filter = myFilter;
          // Seeds the save dialog with the typed path, or with the dialog title when the box is
          // empty.
          dialog.FileName = string.IsNullOrEmpty(myFileNameTextbox.Text) ? myDefaultTitle : myFileNameTextbox.Text;
          if (dialog.ShowDialog(this) == DialogResult.OK)
          {
            // Setting Text raises TextChanged, which checks the chosen name again and enables Save
            // before focus moves to it.
            myFileNameTextbox.Text = dialog.FileName;
            mySaveToFileButton.Focus();
          }
      }
    }
    
    /// <summary>
    /// Save starts disabled and is the AcceptButton, so Enter does nothing until a valid name is
    /// typed. Close is the CancelButton, so Escape also closes the form.
    /// </summary>
    private void InitializeComponent()
    {
      mySaveLabel = new Label();
      myFileNameTextbox = new TextBox();
      myBrowseButton = new Button();
      myPreviewLabel = new Label();
      myPreviewArea = new NonSecureWebBrowser();
      myCloseButton = new Button();
      myCopyToClipboardButton = new Button();
      mySaveToFileButton = new Button();
      SuspendLayout();
      mySaveLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      mySaveLabel.Location = new Point(8, 11);
      mySaveLabel.Name = "mySaveLabel";
      mySaveLabel.Size = new Size(342, 14);
      mySaveLabel.TabIndex = 0;
      mySaveLabel.Text = "&Save exported file as:";
      myFileNameTextbox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myFileNameTextbox.Location = new Point(8, 26);
      myFileNameTextbox.Name = "myFileNameTextbox";
      myFileNameTextbox.Size = new Size(346, 20);
      myFileNameTextbox.TabIndex = 1;
      myFileNameTextbox.TextChanged += new EventHandler(myFileNameTextbox_TextChanged);
      myBrowseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      myBrowseButton.Location = new Point(360, 26);
      myBrowseButton.Name = "myBrowseButton";
      myBrowseButton.Size = new Size(68, 20);
      myBrowseButton.TabIndex = 2;
      myBrowseButton.Text = "B&rowse...";
      myBrowseButton.Click += new EventHandler(myBrowseButton_Click);
      myPreviewLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      myPreviewLabel.Location = new Point(8, 51);
      myPreviewLabel.Name = "myPreviewLabel";
      myPreviewLabel.Size = new Size(420, 14);
      myPreviewLabel.TabIndex = 3;
      myPreviewLabel.Text = "Preview:";
      myPreviewLabel.TextAlign = ContentAlignment.BottomLeft;
      myPreviewArea.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      myPreviewArea.BackColor = SystemColors.Window;
      myPreviewArea.Location = new Point(8, 68);
      myPreviewArea.Name = "myPreviewArea";
      myPreviewArea.ScrollBarsEnabled = true;
      myPreviewArea.Size = new Size(420, 254);
      myPreviewArea.TabIndex = 3;
      myPreviewArea.IsWebBrowserContextMenuEnabled = true;
      myCloseButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      myCloseButton.DialogResult = DialogResult.Cancel;
      myCloseButton.Location = new Point(360, 328);
      myCloseButton.Name = "myCloseButton";
      myCloseButton.Size = new Size(68, 23);
      myCloseButton.TabIndex = 6;
      myCloseButton.Text = "Close";
      myCloseButton.Click += new EventHandler(myCloseButton_Click);
      myCopyToClipboardButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
      myCopyToClipboardButton.Location = new Point(8, 328);
      myCopyToClipboardButton.Name = "myCopyToClipboardButton";
      myCopyToClipboardButton.Size = new Size(104, 23);
      myCopyToClipboardButton.TabIndex = 5;
      myCopyToClipboardButton.Text = "&Copy to Clipboard";
      myCopyToClipboardButton.Click += new EventHandler(myCopyToClipboardButton_Click);
      mySaveToFileButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      mySaveToFileButton.Location = new Point(282, 328);
      mySaveToFileButton.Name = "mySaveToFileButton";
      mySaveToFileButton.Size = new Size(72, 23);
      mySaveToFileButton.TabIndex = 4;
      mySaveToFileButton.Text = "Save";
      mySaveToFileButton.Enabled = false;
      mySaveToFileButton.Click += new EventHandler(mySaveToFileButton_Click);
      AcceptButton = mySaveToFileButton;
      AutoScaleBaseSize = new Size(5, 13);
      CancelButton = myCloseButton;
      ShowInTaskbar = false;
      ClientSize = new Size(436, 358);
      MinimumSize = new Size(436, 358);
      Controls.Add(mySaveToFileButton);
      Controls.Add(myCopyToClipboardButton);
      Controls.Add(myCloseButton);
      Controls.Add(myPreviewArea);
      Controls.Add(myFileNameTextbox);
      Controls.Add(myPreviewLabel);
      Controls.Add(myBrowseButton);
      Controls.Add(mySaveLabel);
      Name = "ExportTreeViewDialog";
      StartPosition = FormStartPosition.CenterParent;
      Text = "Export Data";
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
