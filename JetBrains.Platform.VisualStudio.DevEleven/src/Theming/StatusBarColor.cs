/*
 * Defines the fixed set of status bar theme colors. Each is a named ThemeColor with a fallback
 * color: white for every foreground and blue for every background. Because the constructor is
 * private, these static instances are the only ones, and callers pick from them rather than
 * creating new names.
 */
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.UI.Components.Theming;

namespace JetBrains.VsIntegration.DevEleven.Theming
{
  public class StatusBarColor : ThemeColor
  {
    public static readonly StatusBarColor Foreground = new StatusBarColor ("Foreground", Color.White);
    public static readonly StatusBarColor DefaultBackground = new StatusBarColor ("DefaultBackground", Color.Blue);
    public static readonly StatusBarColor DefaultForeground = new StatusBarColor ("DefaultForeground", Color.White);
    public static readonly StatusBarColor DebuggingBackground = new StatusBarColor ("DebuggingBackground", Color.Blue);
    public static readonly StatusBarColor DebuggingForeground = new StatusBarColor ("DebuggingForeground", Color.White);
    public static readonly StatusBarColor BuildingBackground = new StatusBarColor ("BuildingBackground", Color.Blue);
    public static readonly StatusBarColor BuildingForeground = new StatusBarColor ("BuildingForeground", Color.White);
    public static readonly StatusBarColor NoSolutionBackground = new StatusBarColor ("NoSolutionBackground", Color.Blue);
    public static readonly StatusBarColor NoSolutionForeground = new StatusBarColor ("NoSolutionForeground", Color.White);

    /// <summary>
    /// The name and default color are passed straight to ThemeColor and become the identity and
    /// fallback of each instance.
    /// </summary>
    private StatusBarColor([NotNull] string name, Color defaultColor)
      : base(name, defaultColor, false)
    {
    }
  }
}
