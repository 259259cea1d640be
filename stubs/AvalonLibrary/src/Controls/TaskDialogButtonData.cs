// Stand-in for the Avalon Controls Library's task dialog (the library is not to be had here): one command link, its
// value returned in the dialog's result, its header (an underscore marks the access key) and its explanation.
namespace Avalon.Windows.Controls
{
  public class TaskDialogButtonData
  {
    public TaskDialogButtonData(int value, object header, object content)
    {
      Value = value;
      Header = header;
      Content = content;
    }

    public int Value { get; private set; }

    public object Header { get; private set; }

    public object Content { get; private set; }
  }
}
