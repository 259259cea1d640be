// Stand-in for the Avalon Controls Library's task dialog (the library is not to be had here): how the dialog was
// closed; ButtonData is the command link clicked, null when it was closed otherwise.
namespace Avalon.Windows.Controls
{
  public class TaskDialogResult
  {
    public TaskDialogResult(TaskDialogButtonData buttonData)
    {
      ButtonData = buttonData;
    }

    public TaskDialogButtonData ButtonData { get; private set; }
  }
}
