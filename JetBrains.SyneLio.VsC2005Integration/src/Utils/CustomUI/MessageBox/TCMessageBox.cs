using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.SyneLio.Utils.CustomUI.MessageBox
{
  /// <summary>
  /// The add-in's message boxes, on the platform's.
  /// </summary>
  [ShellComponent]
  public class TCMessageBox
  {
    public void Error([NotNull] string message)
    {
      JetBrains.Util.MessageBox.ShowError(message);
    }
  }
}
