/*
 * Mutable record for one theme color: a name, optional explicit or palette foreground and
 * background, automatic-color flags, and the Visual Studio color type.
 */
using System.Drawing;
using JetColorType = Microsoft.VisualStudio.Shell.Interop.__VSCOLORTYPE;

namespace JetBrains.VsIntegration.DevEleven.Theming
{
  public class ThemeColorRecord
  {
    public string Name { get; set; }
    public Color? Foreground { get; set; }
    public Color? Background { get; set; }
    public uint? PaletteForeground { get; set; }
    public uint? PaletteBackground { get; set; }

    public bool AutoForeground { get; set; }
    public bool AutoBackground { get; set; }

    /// <summary>
    /// Holds the shell's __VSCOLORTYPE value through the JetColorType alias.
    /// </summary>
    public JetColorType Type { get; set; }
  }
}
