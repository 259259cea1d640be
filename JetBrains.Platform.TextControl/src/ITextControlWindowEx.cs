/*
 * Gives a text-control window focus when focus is true and only shows it otherwise; a null window
 * throws ArgumentNullException.
 */
using System;
using JetBrains.Annotations;

namespace JetBrains.TextControl
{
  public static class ITextControlWindowEx
  {
    public static void ShowOrFocus([NotNull] this ITextControlWindow winmodel, bool focus)
    {
      if (winmodel == null)
        throw new ArgumentNullException("winmodel");

      if (focus)
        winmodel.Focus();
      else
        winmodel.Show();
    }
  }
}
