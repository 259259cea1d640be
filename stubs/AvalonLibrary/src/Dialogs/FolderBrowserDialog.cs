// Stand-in for the Avalon Controls Library's folder browser (the library is not to be had here): the system folder
// picker, with only the members 004 calls.
namespace Avalon.Windows.Dialogs
{
  public class FolderBrowserDialog
  {
    public string Title { get; set; }

    /// <summary>
    /// Asks for a box in which a path may be typed; kept, but the system picker used here has no such box.
    /// </summary>
    public bool ShowEditBox { get; set; }

    public string SelectedPath { get; set; }

    /// <summary>
    /// True when a folder was chosen (then in SelectedPath), false when cancelled.
    /// </summary>
    public bool? ShowDialog()
    {
      using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
      {
        dialog.Description = Title ?? "";
        dialog.ShowNewFolderButton = true;
        if (!string.IsNullOrEmpty(SelectedPath))
          dialog.SelectedPath = SelectedPath;
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return false;
        SelectedPath = dialog.SelectedPath;
        return true;
      }
    }
  }
}
