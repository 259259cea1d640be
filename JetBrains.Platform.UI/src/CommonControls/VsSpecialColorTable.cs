/*
 * Supplies toolstrip colors to the Windows Forms professional renderer, choosing for each property
 * between fixed RGB values and the stock colors of the base ProfessionalColorTable. Each
 * overridden color getter checks UseBaseColorTable. That check uses the static
 * OverrideUseBaseColorTable when it is set; otherwise it picks the fixed colors only when
 * DisplayInformation reports the Luna visual style with the HomeStead or NormalColor scheme. The
 * fixed colors live in one static dictionary, filled once by InitColors from the static
 * constructor and read through FromKnownColor. DisplayInformation keeps the theme state per thread
 * and refreshes it when user preferences change, and two static helpers blend colors by an alpha
 * weight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Windows.Forms.VisualStyles;
using JetBrains.Annotations;

namespace JetBrains.CommonControls
{
  public class VsSpecialColorTable : ProfessionalColorTable
  {
    /// <summary>
    /// Shared by every instance and by anything that reads ColorTable, so a change to an entry
    /// shows up in all tables at once.
    /// </summary>
    [NotNull]
    private static readonly Dictionary<KnownColors, Color> myColors;
    /// <summary>
    /// When null, the theme check in UseBaseColorTable decides; true forces the base colors and
    /// false forces the fixed colors, for every instance at once.
    /// </summary>
    public static bool? OverrideUseBaseColorTable;

    static VsSpecialColorTable()
    {
      // The capacity is the enum's MAX value, so the dictionary never has to grow even if every
      // KnownColors key were added.
      myColors = new Dictionary<KnownColors, Color>((int) KnownColors.MAX);
      InitColors(myColors);
    }

    /// <summary>
    /// Writes 37 entries, one for each KnownColors value from 0 through 36, through the indexer, so
    /// calling it on a table that is already filled overwrites those keys rather than throwing.
    /// Keys 37 to 73 are never filled here, and reading one of them through FromKnownColor throws
    /// KeyNotFoundException.
    /// </summary>
    internal static void InitColors(Dictionary<KnownColors, Color> rgbTable)
    {
      rgbTable[KnownColors.GripDark] = Color.FromArgb(0xc1, 0xbe, 0xb3);
      rgbTable[KnownColors.SeparatorLight] = Color.FromArgb(0xff, 0xff, 0xff);
      rgbTable[KnownColors.SeparatorDark] = Color.FromArgb(0xc5, 0xc2, 0xb8);
      rgbTable[KnownColors.MenuItemSelected] = Color.FromArgb(0xc1, 0xd2, 0xee);
      rgbTable[KnownColors.ButtonSelectedGradientBegin] = Color.FromArgb(0xc1, 0xd2, 0xee);
      rgbTable[KnownColors.ButtonSelectedGradientMiddle] = Color.FromArgb(0xc1, 0xd2, 0xee);
      rgbTable[KnownColors.ButtonSelectedGradientEnd] = Color.FromArgb(0xc1, 0xd2, 0xee);
      rgbTable[KnownColors.ButtonPressedBorder] = Color.FromArgb(0x31, 0x6a, 0xc5);
      rgbTable[KnownColors.MenuItemBorder] = Color.FromArgb(0x31, 0x6a, 0xc5);
      rgbTable[KnownColors.CheckBackgroundMouseOver] = Color.FromArgb(0x31, 0x6a, 0xc5);
      rgbTable[KnownColors.CheckBackground] = Color.FromArgb(0xe1, 0xe6, 0xe8);
      rgbTable[KnownColors.ButtonCheckedGradientBegin] = Color.FromArgb(0xe1, 0xe6, 0xe8);
      rgbTable[KnownColors.ButtonCheckedGradientMiddle] = Color.FromArgb(0xe1, 0xe6, 0xe8);
      rgbTable[KnownColors.ButtonCheckedGradientEnd] = Color.FromArgb(0xe1, 0xe6, 0xe8);
      rgbTable[KnownColors.MenuItemBorderMouseOver] = Color.FromArgb(0x4B, 0x4B, 0x6f);
      rgbTable[KnownColors.ToolStripDropDownBackground] = Color.FromArgb(0xfc, 0xfc, 0xf9);
      rgbTable[KnownColors.MenuItemPressedGradientBegin] = Color.FromArgb(0xfc, 0xfc, 0xf9);
      rgbTable[KnownColors.MenuBorder] = Color.FromArgb(0x8a, 0x86, 0x7a);
      rgbTable[KnownColors.GripLight] = Color.FromArgb(0xff, 0xff, 0xff);
      rgbTable[KnownColors.ButtonPressedGradientBegin] = Color.FromArgb(0x98, 0xb5, 0xe2);
      rgbTable[KnownColors.ButtonPressedGradientMiddle] = Color.FromArgb(0x98, 0xb5, 0xe2);
      rgbTable[KnownColors.ButtonPressedGradientEnd] = Color.FromArgb(0x98, 0xb5, 0xe2);
      rgbTable[KnownColors.ToolStripBorder] = Color.FromArgb(0xa3, 0xa3, 0x7c);
      rgbTable[KnownColors.MenuStripGradientBegin] = Color.FromArgb(0xe5, 0xe5, 0xd7);
      rgbTable[KnownColors.MenuStripGradientEnd] = Color.FromArgb(0xf4, 0xf2, 0xe8);
      rgbTable[KnownColors.ImageMarginGradientBegin] = Color.FromArgb(0xfe, 0xfe, 0xfb);
      rgbTable[KnownColors.ImageMarginGradientMiddle] = Color.FromArgb(0xec, 0xe7, 0xe0);
      rgbTable[KnownColors.ImageMarginGradientEnd] = Color.FromArgb(0xbd, 0xbd, 0xa3);
      rgbTable[KnownColors.OverflowButtonGradientBegin] = Color.FromArgb(0xf3, 0xf2, 0xf0);
      rgbTable[KnownColors.OverflowButtonGradientMiddle] = Color.FromArgb(0xe2, 0xe1, 0xdb);
      rgbTable[KnownColors.OverflowButtonGradientEnd] = Color.FromArgb(0x92, 0x92, 0x76);
      rgbTable[KnownColors.MenuItemPressedGradientEnd] = Color.FromArgb(0xf6, 0xf4, 0xec);
      rgbTable[KnownColors.ImageMarginRevealedGradientBegin] = Color.FromArgb(0xf7, 0xf6, 0xef);
      rgbTable[KnownColors.ImageMarginRevealedGradientMiddle] = Color.FromArgb(0xf2, 0xf0, 0xe4);
      rgbTable[KnownColors.ImageMarginRevealedGradientEnd] = Color.FromArgb(0xe6, 0xe3, 0xd2);
      // The status bar entries come from the system palette rather than from fixed RGB values.
      rgbTable[KnownColors.StatusBar] = SystemColors.Control;
      rgbTable[KnownColors.StatusBarText] = SystemColors.ControlText;
    }

    public override Color ButtonCheckedGradientBegin
    {
      get { return UseBaseColorTable ? base.ButtonCheckedGradientBegin : FromKnownColor(KnownColors.ButtonCheckedGradientBegin); }
    }

    public override Color ButtonCheckedGradientEnd
    {
      get { return UseBaseColorTable ? base.ButtonCheckedGradientEnd : FromKnownColor(KnownColors.ButtonCheckedGradientEnd);
      }
    }

    public override Color ButtonCheckedGradientMiddle
    {
      get { return UseBaseColorTable ? base.ButtonCheckedGradientMiddle :FromKnownColor(KnownColors.ButtonCheckedGradientMiddle);
      }
    }

    public override Color ButtonPressedBorder
    {
      get { return UseBaseColorTable ? base.ButtonPressedBorder : FromKnownColor(KnownColors.ButtonPressedBorder);
      }
    }

    public override Color ButtonPressedGradientBegin
    {
      get { return UseBaseColorTable ? base.ButtonPressedGradientBegin : FromKnownColor(KnownColors.ButtonPressedGradientBegin);
      }
    }

    public override Color ButtonPressedGradientEnd
    {
      get { return UseBaseColorTable ? base.ButtonPressedGradientEnd : FromKnownColor(KnownColors.ButtonPressedGradientEnd);
      }
    }

    public override Color ButtonPressedGradientMiddle
    {
      get { return UseBaseColorTable ? base.ButtonPressedGradientMiddle : FromKnownColor(KnownColors.ButtonPressedGradientMiddle);
      }
    }

    /// <summary>
    /// No ButtonSelectedBorder key exists, so this uses the ButtonPressedBorder entry, and editing
    /// that entry changes both borders.
    /// </summary>
    public override Color ButtonSelectedBorder
    {
      get { return UseBaseColorTable ? base.ButtonSelectedBorder : FromKnownColor(KnownColors.ButtonPressedBorder);
      }
    }

    public override Color ButtonSelectedGradientBegin
    {
      get { return UseBaseColorTable ? base.ButtonSelectedGradientBegin : FromKnownColor(KnownColors.ButtonSelectedGradientBegin);
      }
    }

    public override Color ButtonSelectedGradientEnd
    {
      get { return UseBaseColorTable ? base.ButtonSelectedGradientEnd : FromKnownColor(KnownColors.ButtonSelectedGradientEnd);
      }
    }

    public override Color ButtonSelectedGradientMiddle
    {
      get { return UseBaseColorTable ? base.ButtonSelectedGradientMiddle : FromKnownColor(KnownColors.ButtonSelectedGradientMiddle);
      }
    }

    public override Color CheckBackground
    {
      get { return UseBaseColorTable ? base.CheckBackground : FromKnownColor(KnownColors.CheckBackground); }
    }

    /// <summary>
    /// The pressed and selected check backgrounds both read the CheckBackgroundMouseOver entry.
    /// </summary>
    public override Color CheckPressedBackground
    {
      get { return UseBaseColorTable ? base.CheckPressedBackground : FromKnownColor(KnownColors.CheckBackgroundMouseOver);
      }
    }

    public override Color CheckSelectedBackground
    {
      get { return UseBaseColorTable ? base.CheckSelectedBackground : FromKnownColor(KnownColors.CheckBackgroundMouseOver);
      }
    }

    /// <summary>
    /// Reads the per-thread value cached by DisplayInformation, so it is null when visual styles
    /// are unsupported or when read on a thread where SetScheme has not run.
    /// </summary>
    internal static string ColorScheme
    {
      get { return DisplayInformation.ColorScheme; }
    }

    /// <summary>
    /// Returns the live static dictionary rather than a copy, so entries written by callers reach
    /// every instance and every getter that reads that key.
    /// </summary>
    [NotNull]
    public static Dictionary<KnownColors, Color> ColorTable
    {
      get { return myColors; }
    }

    public override Color GripDark
    {
      get { return UseBaseColorTable ? base.GripDark : FromKnownColor(KnownColors.GripDark);
      }
    }

    public override Color GripLight
    {
      get { return UseBaseColorTable ? base.GripLight : FromKnownColor(KnownColors.GripLight);
      }
    }

    public override Color ImageMarginGradientBegin
    {
      get { return UseBaseColorTable ? base.ImageMarginGradientBegin : FromKnownColor(KnownColors.ImageMarginGradientBegin);
      }
    }

    public override Color ImageMarginGradientEnd
    {
      get { return UseBaseColorTable ? base.ImageMarginGradientEnd : FromKnownColor(KnownColors.ImageMarginGradientEnd); }
    }

    public override Color ImageMarginGradientMiddle
    {
      get { return UseBaseColorTable ? base.ImageMarginGradientMiddle : FromKnownColor(KnownColors.ImageMarginGradientMiddle);}
    }

    public override Color ImageMarginRevealedGradientBegin
    {
      get { return UseBaseColorTable ? base.ImageMarginRevealedGradientBegin : FromKnownColor(KnownColors.ImageMarginRevealedGradientBegin);
      }
    }

    public override Color ImageMarginRevealedGradientEnd
    {
      get { return UseBaseColorTable ? base.ImageMarginRevealedGradientEnd : FromKnownColor(KnownColors.ImageMarginRevealedGradientEnd);
      }
    }

    public override Color ImageMarginRevealedGradientMiddle
    {
      get { return UseBaseColorTable ? base.ImageMarginRevealedGradientMiddle : FromKnownColor(KnownColors.ImageMarginRevealedGradientMiddle);
      }
    }

    public override Color MenuBorder
    {
      get { return UseBaseColorTable ? base.MenuBorder : FromKnownColor(KnownColors.MenuBorder); }
    }

    public override Color MenuItemBorder
    {
      get { return UseBaseColorTable ? base.MenuItemBorder : FromKnownColor(KnownColors.MenuItemBorder); }
    }

    public override Color MenuItemPressedGradientBegin
    {
      get { return UseBaseColorTable ? base.MenuItemPressedGradientBegin : FromKnownColor(KnownColors.MenuItemPressedGradientBegin);
      }
    }

    public override Color MenuItemPressedGradientEnd
    {
      get { return UseBaseColorTable ? base.MenuItemPressedGradientEnd : FromKnownColor(KnownColors.MenuItemPressedGradientEnd);
      }
    }

    /// <summary>
    /// Reads the ImageMarginRevealedGradientMiddle entry, because the table has no
    /// MenuItemPressedGradientMiddle key.
    /// </summary>
    public override Color MenuItemPressedGradientMiddle
    {
      get { return UseBaseColorTable ? base.MenuItemPressedGradientMiddle : FromKnownColor(KnownColors.ImageMarginRevealedGradientMiddle);
      }
    }

    public override Color MenuItemSelected
    {
      get { return UseBaseColorTable ? base.MenuItemSelected : FromKnownColor(KnownColors.MenuItemSelected); }
    }

    /// <summary>
    /// The selected menu item gradient shares the ButtonSelectedGradient entries.
    /// </summary>
    public override Color MenuItemSelectedGradientBegin
    {
      get { return UseBaseColorTable ? base.MenuItemSelectedGradientBegin : FromKnownColor(KnownColors.ButtonSelectedGradientBegin);
      }
    }

    public override Color MenuItemSelectedGradientEnd
    {
      get { return UseBaseColorTable ? base.MenuItemSelectedGradientEnd : FromKnownColor(KnownColors.ButtonSelectedGradientEnd);
      }
    }

    public override Color MenuStripGradientBegin
    {
      get { return UseBaseColorTable ? base.MenuStripGradientBegin : FromKnownColor(KnownColors.MenuStripGradientBegin);
      }
    }

    public override Color MenuStripGradientEnd
    {
      get { return UseBaseColorTable ? base.MenuStripGradientEnd : FromKnownColor(KnownColors.MenuStripGradientEnd);
      }
    }

    public override Color OverflowButtonGradientBegin
    {
      get { return UseBaseColorTable ? base.OverflowButtonGradientBegin : FromKnownColor(KnownColors.OverflowButtonGradientBegin);
      }
    }

    public override Color OverflowButtonGradientEnd
    {
      get { return UseBaseColorTable ? base.OverflowButtonGradientEnd : FromKnownColor(KnownColors.OverflowButtonGradientEnd);
      }
    }

    public override Color OverflowButtonGradientMiddle
    {
      get { return UseBaseColorTable ?base.OverflowButtonGradientMiddle : FromKnownColor(KnownColors.OverflowButtonGradientMiddle);
      }
    }

    /// <summary>
    /// Rafting container gradients reuse the MenuStrip gradient entries.
    /// </summary>
    public override Color RaftingContainerGradientBegin
    {
      get { return UseBaseColorTable ? base.RaftingContainerGradientBegin : FromKnownColor(KnownColors.MenuStripGradientBegin);
      }
    }

    public override Color RaftingContainerGradientEnd
    {
      get { return UseBaseColorTable ? base.RaftingContainerGradientEnd : FromKnownColor(KnownColors.MenuStripGradientEnd);
      }
    }

    public override Color SeparatorDark
    {
      get { return UseBaseColorTable ? base.SeparatorDark : FromKnownColor(KnownColors.SeparatorDark); }
    }

    public override Color SeparatorLight
    {
      get { return UseBaseColorTable ? base.SeparatorLight : FromKnownColor(KnownColors.SeparatorLight); }
    }

    public override Color ToolStripBorder
    {
      get { return UseBaseColorTable ? base.ToolStripBorder : FromKnownColor(KnownColors.ToolStripBorder); }
    }

    public override Color ToolStripDropDownBackground
    {
      get { return UseBaseColorTable ? base.ToolStripDropDownBackground : FromKnownColor(KnownColors.ToolStripDropDownBackground);
      }
    }

    /// <summary>
    /// The toolstrip gradient getters all reuse the ImageMargin gradient entries.
    /// </summary>
    public override Color ToolStripGradientBegin
    {
      get { return UseBaseColorTable ? base.ToolStripGradientBegin : FromKnownColor(KnownColors.ImageMarginGradientBegin);
      }
    }

    public override Color ToolStripGradientEnd
    {
      get { return UseBaseColorTable ? base.ToolStripGradientEnd : FromKnownColor(KnownColors.ImageMarginGradientEnd); }
    }

    public override Color ToolStripGradientMiddle
    {
      get { return UseBaseColorTable ? base.ToolStripGradientMiddle : FromKnownColor(KnownColors.ImageMarginGradientMiddle);
      }
    }

    /// <summary>
    /// Not an override of the base table. On the base path it returns SystemColors.Control
    /// directly, which matches the value InitColors stores unless the entry has been replaced.
    /// </summary>
    public Color StatusBar
    {
      get { return UseBaseColorTable ? SystemColors.Control : FromKnownColor(KnownColors.StatusBar); }
    }

    public Color StatusBarText
    {
      get { return UseBaseColorTable ? SystemColors.ControlText : FromKnownColor(KnownColors.StatusBarText); }
    }

    /// <summary>
    /// Uses the dictionary indexer, so a key that InitColors never filled throws
    /// KeyNotFoundException instead of returning a default color.
    /// </summary>
    internal Color FromKnownColor(KnownColors color)
    {
      return ColorTable[color];
    }

    /// <summary>
    /// Blends every channel, alpha included, as (src*alpha + dest*(255-alpha))/255 with integer
    /// division that truncates. For example, src.R=200, dest.R=100 and alpha=128 give (25600 +
    /// 12700)/255 = 150. An alpha of 255 returns src and 0 returns dest.
    /// </summary>
    public static Color GetAlphaBlendedColor([CanBeNull] Graphics g, Color src, Color dest, int alpha)
    {
      if (alpha < 0 || alpha > 255)
      {
        throw new ArgumentOutOfRangeException("alpha", alpha, "Alpha values must be in the [0…FF] range.");
      }
      int rColor = (src.R*alpha + (255 - alpha)*dest.R)/255;
      int gColor = (src.G*alpha + (255 - alpha)*dest.G)/255;
      int bColor = (src.B*alpha + (255 - alpha)*dest.B)/255;
      int alphaColor = (src.A*alpha + (255 - alpha)*dest.A)/255;
      // Without a Graphics, the exact blended color is returned; with one, GDI+ maps it to the
      // nearest color the device can show.
      if (g == null)
      {
        return Color.FromArgb(alphaColor, rColor, gColor, bColor);
      }
      return g.GetNearestColor(Color.FromArgb(alphaColor, rColor, gColor, bColor));
    }

    /// <summary>
    /// Takes alpha as a weight out of 100 when it is below 100, and out of 1000 otherwise. Adding
    /// min/2 before dividing rounds to the nearest value instead of truncating. For example,
    /// alpha=50 gives (50*200 + 50*100 + 50)/100 = 150, and alpha=500 gives (500*200 + 500*100 +
    /// 500)/1000 = 150. The source and destination alpha channels are ignored, and the result is
    /// always opaque.
    /// </summary>
    public static Color GetAlphaBlendedColorHighRes([CanBeNull] Graphics graphics, Color src, Color dest, int alpha)
    {
      int min;
      int max;
      // An alpha of exactly 100 falls into the 1000 scale, where it weights the source by only a
      // tenth.
      if (alpha < 100)
      {
        max = 100 - alpha;
        min = 100;
      }
      else
      {
        max = 1000 - alpha;
        min = 1000;
      }
      int rColor = (alpha*src.R + max*dest.R + min/2)/min;
      int gColor = (alpha*src.G + max*dest.G + min/2)/min;
      int bColor = (alpha*src.B + max*dest.B + min/2)/min;
      if (graphics == null)
        return Color.FromArgb(rColor, gColor, bColor);
      return graphics.GetNearestColor(Color.FromArgb(rColor, gColor, bColor));
    }

    /// <summary>
    /// Decides the source for every overridden getter on each read, so a theme change or a new
    /// override value takes effect on the next paint without rebuilding the table.
    /// </summary>
    protected bool UseBaseColorTable
    {
      get
      {
        if (OverrideUseBaseColorTable.HasValue)
          return OverrideUseBaseColorTable.Value;
        // The fixed colors are used only when Luna is active and the scheme is HomeStead or
        // NormalColor; any other theme or scheme, or no visual styles at all, falls back to the
        // base table.
        return !DisplayInformation.IsLunaTheme || (ColorScheme != "HomeStead" && ColorScheme != "NormalColor");
      }
    }

    /// <summary>
    /// The numbers are fixed so they match the order in which the dictionary is sized and filled.
    /// MAX counts the members and sets the capacity; it is never used as a color key.
    /// </summary>
    public enum KnownColors
    {
      ButtonPressedBorder = 0,
      MenuItemBorder = 1,
      MenuItemBorderMouseOver = 2,
      MenuItemSelected = 3,
      CheckBackground = 4,
      CheckBackgroundMouseOver = 5,
      GripDark = 6,
      GripLight = 7,
      MenuStripGradientBegin = 8,
      MenuStripGradientEnd = 9,
      ImageMarginRevealedGradientBegin = 10,
      ImageMarginRevealedGradientEnd = 11,
      ImageMarginRevealedGradientMiddle = 12,
      MenuItemPressedGradientBegin = 13,
      MenuItemPressedGradientEnd = 14,
      ButtonPressedGradientBegin = 15,
      ButtonPressedGradientEnd = 16,
      ButtonPressedGradientMiddle = 17,
      ButtonSelectedGradientBegin = 18,
      ButtonSelectedGradientEnd = 19,
      ButtonSelectedGradientMiddle = 20,
      OverflowButtonGradientBegin = 21,
      OverflowButtonGradientEnd = 22,
      OverflowButtonGradientMiddle = 23,
      ButtonCheckedGradientBegin = 24,
      ButtonCheckedGradientEnd = 25,
      ButtonCheckedGradientMiddle = 26,
      ImageMarginGradientBegin = 27,
      ImageMarginGradientEnd = 28,
      ImageMarginGradientMiddle = 29,
      MenuBorder = 30,
      ToolStripDropDownBackground = 31,
      ToolStripBorder = 32,
      SeparatorDark = 33,
      SeparatorLight = 34,
      StatusBar = 35,
      StatusBarText = 36,
      ToolWindowTabSelectedTextActive = 37,
      ToolWindowTabSelectedTextInactive = 38,
      ToolWindowTabDefaultTextActive = 39,
      ToolWindowTabDefaultTextInactive = 40,
      ToolWindowTabDefaultTextHover = 41,
      ToolWindowTabSelectedTextHover = 42,
      ToolWindowBackground = 43,
      ToolWindowCaptionActive = 44,
      ToolWindowContentGradientBegin = 45,
      ToolWindowContentGradientEnd = 46,
      ToolWindowContentCheckBackground = 47,
      ToolWindowContentCheckBackgroundHover = 48,
      ToolWindowContentCheckBackgroundDown = 49,
      ToolWindowContentCheckBorderHover = 50,
      ToolWindowContentCheckBorderDown = 51,
      ToolWindowContentCheckBorderHoverDown = 52,
      ToolWindowContentCheckBorderDownHover = 53,
      ToolWindowContentCheckBorderSelected = 54,
      ToolWindowTabHighlightBorder = 55,
      ToolWindowTabHighlightBackground = 56,
      ToolWindowTabHighlightGradientBegin = 57,
      ToolWindowTabSelectedBackgroundActive = 58,
      ToolWindowTabSelectedBackgroundInactive = 59,
      ToolWindowTabSelectedBackgroundHover = 60,
      ToolWindowTabDefaultBackgroundHover = 61,
      ToolWindowTabDefaultBackgroundActive = 62,
      ToolWindowTabDefaultBackgroundInactive = 63,
      ToolWindowHighlightGradientBegin = 64,
      ToolWindowHighlightGradientEnd = 65,
      ToolWindowHighlightGradientMiddle = 66,
      ToolWindowContentActiveHighlightBorder = 67,
      ToolWindowContentActiveHighlightBackground = 68,
      PanelBorder = 69,
      ControlDarkDark = 70,
      ControlDark = 71,
      ControlLightControlLight = 72,
      PanelActiveCaptionText = 73,
      MAX = 74,
    }

    /// <summary>
    /// Caches the active visual style name and whether Luna is in use, so UseBaseColorTable does
    /// not query the theme on every color read.
    /// </summary>
    private static class DisplayInformation
    {
      /// <summary>
      /// Native call that copies the current theme file path into the first buffer. The color and
      /// size buffers are passed as null with zero length, so only the file name is asked for.
      /// </summary>
      [DllImport("uxtheme.dll", CharSet = CharSet.Auto)]
      public static extern int GetCurrentThemeName(
        StringBuilder pszThemeFileName,
        int dwMaxNameChars,
        StringBuilder pszColorBuff,
        int dwMaxColorChars,
        StringBuilder pszSizeBuff,
        int cchMaxSizeChars);

      /// <summary>
      /// These values are per thread, so reads see what SetScheme last wrote on that same thread;
      /// any other thread sees null and false.
      /// </summary>
      [ThreadStatic]private static string ourColorScheme;
      [ThreadStatic]private static bool ourIsLunaTheme;

      static DisplayInformation()
      {
        // Requires the first use of this class to happen on the dispatcher thread; otherwise the
        // assertion fails before any state is set.
        JetBrains.Application.PlatformObsoleteStatics.Instance.GetComponent<JetBrains.Threading.IThreading>().Dispatcher.AssertAccess();
        // Subscribing before the first SetScheme keeps preference changes from being missed, and
        // the handler stays attached for the life of the process.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        SetScheme();
      }

      public static string ColorScheme
      {
        get { return ourColorScheme; }
      }

      internal static bool IsLunaTheme
      {
        get { return ourIsLunaTheme; }
      }

      /// <summary>
      /// Re-reads the theme on every preference change, whatever the category in the event args.
      /// </summary>
      private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
      {
        SetScheme();
      }

      private static void SetScheme()
      {
        // Resetting first means that a theme disabled by the user, or unsupported visual styles,
        // leaves IsLunaTheme false.
        ourIsLunaTheme = false;
        if (VisualStyleRenderer.IsSupported)
        {
          ourColorScheme = VisualStyleInformation.ColorScheme;
          // When the user has visual styles turned off, the scheme name is still recorded, but the
          // Luna check is skipped.
          if (!VisualStyleInformation.IsEnabledByUser) return;
          // A 512-character buffer holds the full theme file path; only its file name part is
          // compared, ignoring case.
          var pszThemeFileName = new StringBuilder(512);
          GetCurrentThemeName(pszThemeFileName, pszThemeFileName.Capacity, null, 0, null, 0);
          var aFullFileName = pszThemeFileName.ToString();
          ourIsLunaTheme = string.Equals("luna.msstyles", Path.GetFileName(aFullFileName), StringComparison.InvariantCultureIgnoreCase);
        }
        else
        {
          // With visual styles unsupported, ColorScheme becomes null, and the Luna flag stays
          // false from the reset above.
          ourColorScheme = null;
        }
      }
    }
  }
}
