using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun.Util
{
  /// <summary>
  /// A part of a commit dialog page: it shows the commit parameters (UpdateUI) and writes what the user chose into them
  /// (SaveParameters).
  /// </summary>
  public abstract class ControlWithUpdateSupport : UserControl
  {
    public abstract void UpdateUI([NotNull] IParametersBag param);

    public abstract void SaveParameters([NotNull] IParametersBag param);

    /// <summary>
    /// Shows the parameters at once, not waiting for the dialog to ask.
    /// </summary>
    public void ForceUpdate([NotNull] IParametersBag param)
    {
      UpdateUI(param);
    }
  }
}
