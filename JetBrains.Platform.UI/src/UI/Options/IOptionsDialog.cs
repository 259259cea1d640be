/*
 * Contracts for an options dialog and the pages it hosts. The dialog is a Win32 window, tracks a
 * current page, looks pages up by string id, and gives each page a window frame.
 */
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Threading;
using System.Windows.Forms;
using JetBrains.UI.CrossFramework;
using JetBrains.Annotations;
using JetBrains.UI.WindowManagement;

namespace JetBrains.UI.Options
{
  public interface IOptionsDialog : IWin32Window
  {
    IOptionsPage CurrentPage { get; set; }

    [NotNull]
    WindowFrame GetOptionsPageWindowFrame([NotNull] IOptionsPage page);

    [Guard(Rgc.Guarded)]
    IOptionsPage GetPage([NotNull] string id);

    [NotNull]
    OptionsSettingsSmartContext SettingsStoreSmartContext { get; }
  }

  public interface IOptionsPage
  {
    /// <summary>
    /// For compatibility
    /// </summary>
    [CanBeNull] EitherControl Control { get; }

    /// <summary>
    /// Non-null by annotation, like the id parameter that GetPage takes.
    /// </summary>
    [NotNull] string Id { get; }

    bool OnOk();

    bool ValidatePage();
  }

}
