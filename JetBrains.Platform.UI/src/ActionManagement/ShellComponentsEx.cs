/*
 * Extension that fetches the IActionManager component from a ShellComponents container and rejects
 * a null container.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;

namespace JetBrains.ActionManagement
{
  public static class ShellComponentsEx
  {
    [NotNull]
    public static IActionManager ActionManager([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return compo.ComponentContainer.GetComponent<IActionManager>();
    }
  }
}
