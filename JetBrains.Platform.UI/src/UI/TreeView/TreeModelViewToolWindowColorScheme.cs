/*
 * Replaces each default tree color with an entry from the current color theme, looked up on every
 * read. Changed is raised whenever the theme manager reports a theme change, for as long as the
 * given lifetime lasts. Listeners on the base class event therefore get the new colors when they
 * read the properties again.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;

namespace JetBrains.UI.TreeView
{
  public class TreeModelViewToolWindowColorScheme : TreeModelViewColorScheme
  {
    private readonly IColorThemeManager myThemeManager;

    public TreeModelViewToolWindowColorScheme(Lifetime lifetime, [NotNull] IColorThemeManager themeManager)
    {
      // Fails early on a null manager, since every color getter dereferences it.
      if (themeManager == null)
      {
        throw new ArgumentNullException("themeManager");
      }
      myThemeManager = themeManager;

      // The subscription ends with the lifetime; each theme change raises the base Changed event
      // through RaiseChanged.
      myThemeManager.ColorThemeChanged.Advise(lifetime, RaiseChanged);
    }

    public override Color Background
    {
      get
      {
        // The theme is fetched on each read rather than stored, so a read after a theme change
        // returns the new color.
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowTreeBackground);
      }
    }

    public override Color Foreground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowTreeForeground);
      }
    }

    public override Color SelectedActiveItemBackground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowSelectedActiveTreeItemBackground);
      }
    }

    public override Color SelectedActiveItemBorder
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowSelectedActiveTreeItemBorder);
      }
    }

    public override Color SelectedActiveItemForeground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowSelectedActiveTreeItemForeground);
      }
    }

    /// <summary>
    /// Selected items in a tree without focus get their own inactive theme entries, separate from
    /// the active ones.
    /// </summary>
    public override Color SelectedInactiveItemBackground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowSelectedInactiveTreeItemBackground);
      }
    }

    public override Color SelectedInactiveItemBorder
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowSelectedInactiveTreeItemBorder);
      }
    }

    public override Color SelectedInactiveItemForeground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowSelectedInactiveTreeItemForeground);
      }
    }

    /// <summary>
    /// Tooltip colors use the general tooltip theme entries rather than tool-window entries.
    /// </summary>
    public override Color TooltipBackground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.TooltipBackground);
      }
    }

    public override Color TooltipForeground
    {
      get
      {
        return myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.TooltipForeground);
      }
    }
  }
}
