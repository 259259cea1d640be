using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun.Util
{
  /// <summary>
  /// A part of a commit dialog page: it shows the commit parameters (UpdateUI), writes what the user chose into them
  /// (SaveParameters) and asks for an update when that changed (FireWantUpdate).
  /// </summary>
  public abstract class ControlWithUpdateSupport : UserControl
  {
    public abstract void UpdateUI([NotNull] IParametersBag parameters);

    public abstract void SaveParameters([NotNull] IParametersBag parameters);

    /// <summary>
    /// Shows the parameters at once, not waiting for the dialog to ask.
    /// </summary>
    public void ForceUpdate([NotNull] IParametersBag parameters)
    {
      UpdateUI(parameters);
    }

    /// <summary>
    /// Asks the dialog, through the page holding this part, to update the page.
    /// </summary>
    protected void FireWantUpdate()
    {
      Control control = Parent;
      while (control != null && !(control is CommitCustomControlBase))
        control = control.Parent;
      if (control != null)
        ((CommitCustomControlBase) control).FireWantUpdate();
    }
  }
}
