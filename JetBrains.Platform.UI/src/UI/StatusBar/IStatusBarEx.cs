/*
 * Extension helpers that write or read an IStatusBar's Text and IsEmphasized properties, each
 * throwing ArgumentNullException for a null status bar or text before changing anything.
 */
using System;
using JetBrains.Annotations;
using JetBrains.UI.StatusBar.Indicators;

namespace JetBrains.UI.StatusBar
{
  public static class IStatusBarEx
  {
    public static void ClearText([NotNull] this IStatusBar thіs)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      thіs.Text.Value = "";
      thіs.IsEmphasized.Value = false;
    }


    public static void SetText([NotNull] this IStatusBar thіs, [NotNull] string text, bool isEmphisized)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (text == null) throw new ArgumentNullException("text");

      thіs.Text.Value = text;
      thіs.IsEmphasized.Value = isEmphisized;
    }


    [NotNull]
    public static string GetCurrentText([NotNull] this IStatusBar thіs, SubclassedStatusBar subclassedStatusBar)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");

      // Fires the update request before Text is read, and a null Text comes back as an empty
      // string, which keeps the NotNull promise.
      subclassedStatusBar.UpdateStatusBarRequested.Fire();
      return thіs.Text.Value ?? "";
    }
  }
}
