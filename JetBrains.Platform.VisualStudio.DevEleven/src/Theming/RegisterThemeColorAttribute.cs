/*
 * Assembly-level attribute that declares one theme color by id; it can be applied many times per
 * assembly. It carries per-theme values: light and dark colors as strings, and high-contrast
 * colors as SystemColor values.
 */
using System;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.UI.Components.Theming;

namespace JetBrains.VsIntegration.DevEleven.Theming
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public class RegisterThemeColorAttribute : PartAttribute
  {
    private SystemColor myHighContrastBackground;
    private SystemColor myHighContrastForeground;

    public string ColorId { get; private set; }

    public RegisterThemeColorAttribute(string colorId)
    {
      ColorId = colorId;
    }

    public string LightForegroundColor { get; set; }

    public string LightBackgroundColor { get; set; }

    public string DarkForegroundColor { get; set; }

    public string DarkBackgroundColor { get; set; }

    /// <summary>
    /// Becomes true once the high-contrast foreground setter runs, so a reader can tell an
    /// explicitly assigned value, even the default SystemColor, from an unset one. The background
    /// pair works the same way.
    /// </summary>
    public bool HighContrastForegroundSet { get; private set; }

    public SystemColor HighContrastForeground
    {
      get { return myHighContrastForeground; }
      set
      {
        myHighContrastForeground = value;
        HighContrastForegroundSet = true;
      }
    }

    public bool HighContrastBackgroundSet { get; private set; }

    public SystemColor HighContrastBackground
    {
      get { return myHighContrastBackground; }
      set
      {
        myHighContrastBackground = value;
        HighContrastBackgroundSet = true;
      }
    }
  }
}
