/*
 * Handles Product help by opening the offline help file, whatever the keyword is. It declines when
 * the file is missing, so the request falls through to the next handler or to the HelpSystem
 * message box.
 */
namespace JetBrains.UI.Application
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Application;
  using JetBrains.Application.DataContext;
  using JetBrains.Util;
  using JetBrains.Util.Lazy;

  [ShellComponent]
  class ShowLocalHelpHandler : IShowHelp
  {
    readonly Util.Lazy.Lazy<OfflineHelp> myOfflineHelp;

    public ShowLocalHelpHandler([NotNull] Util.Lazy.Lazy<OfflineHelp> offlinehelp)
    {
      if (offlinehelp == null)
        throw new ArgumentNullException("offlinehelp");

      myOfflineHelp = offlinehelp;
    }

    /// <summary>
    /// HelpSystem tries handlers in ascending priority order, so 1000 puts this handler after any
    /// handler with a lower value.
    /// </summary>
    double IShowHelp.Priority
    {
      get { return 1000; }
    }

    HelpSystem.HelpKind[] IShowHelp.SupportedKinds
    {
      get
      {
        return new[]
          {
            HelpSystem.HelpKind.Product,
          };
      }
    }

    bool IShowHelp.ShowHelp(string keyword, HelpSystem.HelpKind kind)
    {
      // Returning false here is what lets HelpSystem move on instead of opening a missing file.
      if (!myOfflineHelp.Value.IsOfflineHelpFilePresent())
        return false;

      myOfflineHelp.Value.ShowOfflineHelp();

      return true;
    }
  }
}
