/*
 * Shortcut that resolves the ITextControlManager component from the shell's component container,
 * after rejecting a null argument.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;

namespace JetBrains.TextControl
{
  public static class ShellComponentsEx
  {
    /// <exception cref="ArgumentNullException"><c>compo</c> is <c>null</c>.</exception>
    [NotNull]
    public static ITextControlManager TextControlManager([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return compo.ComponentContainer.GetComponent<ITextControlManager>();
    }
  }
}
