/*
 * Extension methods on ShellComponents that fetch the options, status bar, tooltip and updates
 * components from its component container. Each one throws ArgumentNullException on a null
 * receiver before asking the container.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.UI.Options;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Tooltips;
using JetBrains.UI.Updates;
using JetBrains.Util;

namespace JetBrains.UI.Application
{
  public static class ShellComponentsEx
  {
    [NotNull]
    public static OptionsManager Options([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      // Returns whatever the container resolves for the type; this method adds no caching or
      // fallback.
      return compo.ComponentContainer.GetComponent<OptionsManager>();
    }

    [NotNull]
    public static IStatusBar StatusBar([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return compo.ComponentContainer.GetComponent<IStatusBar>();
    }

    [NotNull]
    public static ITooltipManager Tooltips([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return compo.ComponentContainer.GetComponent<ITooltipManager>();
    }

    [NotNull]
    public static UpdatesManager Updates([NotNull] this ShellComponents compo)
    {
      if (compo == null) throw new ArgumentNullException("compo");
      return compo.ComponentContainer.GetComponent<UpdatesManager>();
    }
  }
}
