using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.CommonControls.Fonts;

namespace JetBrains.SyneLio.Utils.CustomUI
{
  /// <summary>
  /// The add-in's WinForms helpers on the platform's UI.
  /// </summary>
  public static class UIUtil
  {
    /// <summary>
    /// Gives an options page's content the dialog font, as the platform's own options pages have it.
    /// </summary>
    public static void InitializeOptionsPageContent([NotNull] this Control control, [NotNull] FontsManager fontsManager)
    {
      control.Font = (Font) fontsManager.DialogFont.Value;
    }
  }
}
