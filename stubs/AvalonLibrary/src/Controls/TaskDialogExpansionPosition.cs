// Stand-in for the Avalon Controls Library's task dialog (the library is not to be had here): where the expandable
// part of the dialog is shown.
namespace Avalon.Windows.Controls
{
  public enum TaskDialogExpansionPosition
  {
    /// <summary>Under the header, above the content.</summary>
    Header,
    /// <summary>Under the content and the command links.</summary>
    Below,
  }
}
