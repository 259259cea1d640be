// Stand-in for Avalon.Windows.Dialogs.FolderBrowserDialog (the library is not to be had here): a folder picker with the
// WPF dialog convention (ShowDialog gives true, false or null), shown through System.Windows.Forms' folder browser.
namespace Avalon.Windows.Dialogs
{
  public class FolderBrowserDialog
  {
    public FolderBrowserDialog()
    {
      SelectedPath = string.Empty;
    }

    /// <summary>Text shown above the folder tree.</summary>
    public string Title { get; set; }

    /// <summary>
    /// Asks for a box where the path can be typed. The framework's folder browser has none, so the request is kept
    /// but not shown; the chosen folder is still given in SelectedPath.
    /// </summary>
    public bool ShowEditBox { get; set; }

    /// <summary>The folder shown first, and after a confirmed dialog the one chosen.</summary>
    public string SelectedPath { get; set; }

    /// <summary>True when a folder was chosen, false when the dialog was cancelled.</summary>
    public bool? ShowDialog()
    {
      using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
      {
        dialog.Description = Title ?? string.Empty;
        dialog.SelectedPath = SelectedPath ?? string.Empty;
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
          return false;
        SelectedPath = dialog.SelectedPath;
        return true;
      }
    }
  }
}
