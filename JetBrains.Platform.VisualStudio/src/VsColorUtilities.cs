/*
 * Reads editor colors from Visual Studio's Fonts and Colors settings through the DTE automation
 * model. GetColorFromVS looks an item up by display name in the TextEditor category with
 * TryGetColorableItemsByName. It then converts the item's background or foreground OLE color to a
 * System.Drawing color in GetColorFromColorableItem.
 */
namespace JetBrains.VsIntegration
{
  using System;
  using System.Drawing;
  using System.Runtime.InteropServices;
  using JetBrains.Annotations;
  using JetBrains.Interop.WinApi;
  using JetBrains.Util;
  using JetBrains.Util.dataStructures;
  using JetBrains.VsIntegration.ProjectModel;
  using JetBrains.VsIntegration.TextControl;
  using EnvDTE;

  public static class VsColorUtilities
  {
    [DllImport("olepro32.dll")]
    internal static extern int OleTranslateColor(uint clr, IntPtr hpal, out uint pcolorref);

    /// <summary>
    /// A missing item yields defaultColor, but a read failure or unknown color type inside the
    /// conversion yields SystemColors.Window instead.
    /// </summary>
    public static Color GetColorFromVS(string displayItemName, Color defaultColor, VsColorTypeEnum vsColorType, DTE dte)
    {
      ColorableItems colorableItems = TryGetColorableItemsByName(displayItemName, dte);
      return colorableItems == null ? defaultColor : GetColorFromColorableItem(colorableItems, vsColorType);
    }

    [CanBeNull]
    public static ColorableItems TryGetColorableItemsByName(
      [NotNull] string displayItemName, [NotNull] DTE dte)
    {
      if (displayItemName == null) throw new ArgumentNullException("displayItemName");
      if (dte == null) throw new ArgumentNullException("dte");

      // Returns null rather than throwing when the category has no FontsAndColorsItems property or
      // the named item lookup fails; the latter exception is logged.
      var properties = dte.Properties["FontsAndColors", "TextEditor"];
      var fontsAndColorsItemsProperty = properties.TryGetProperty("FontsAndColorsItems");
      if (fontsAndColorsItemsProperty == null) return null;

      var fontsAndColorsItems = (FontsAndColorsItems)fontsAndColorsItemsProperty.Object;
      try
      {
        return fontsAndColorsItems.Item(displayItemName);
      }
      catch (Exception ex)
      {
        Logger.DropException(ex);
        return null;
      }
    }

    public static Color GetColorFromColorableItem(ColorableItems colorableItems, VsColorTypeEnum vsColorType)
    {
      // Null gives Color.Empty, distinct from the SystemColors.Window fallback used for errors and
      // unknown color types.
      if (colorableItems == null) return Color.Empty;

      try
      {
        uint color;
        switch (vsColorType)
        {
          case VsColorTypeEnum.BACKGROUND:
            color = colorableItems.Background;
            break;
          case VsColorTypeEnum.FOREGROUND:
            color = colorableItems.Foreground;
            break;
          default:
            Logger.Fail("Invalid VsColorType: {0}", vsColorType);
            return SystemColors.Window;
        }

        uint colorRef;
        // The raw OLE color is translated to a COLORREF, which FromWin32 then reads as a Win32
        // color value.
        OleTranslateColor(color, IntPtr.Zero, out colorRef);
        return ColorTranslator.FromWin32((int) colorRef);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        return SystemColors.Window;
      }
    }
  }
}
