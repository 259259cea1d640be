/*
 * Pushes Visual Studio shell colors, fonts and status bar text into the host UI layer. A static
 * mapper asks IVsUIShell2 for extended VS colors for a fixed set of known colors, writes each one
 * it gets into the shared VsSpecialColorTable, and then turns off the base-table fallback. A shell
 * component fills the font properties when it is built and re-reads the code, lookup, dialog and
 * menu fonts each time the Tools Options command finishes. A second component copies status bar
 * text and emphasis into the DTE status bar, and copies the DTE text back when a refresh is
 * requested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Interop;
using JetBrains.UI.StatusBar;
using JetBrains.Util;

namespace JetBrains.VsIntegration.UI
{
  public static class VsSpecialColorTableFromSysColorEx
  {
    /// <summary>
    /// Keys with a null value have no VS counterpart, so PopulateVsSpecialColorTable skips them and
    /// leaves their table entries unchanged. Several keys share one VS color; for example, the
    /// three check-background states all read the menu icon background.
    /// </summary>
    private static readonly Dictionary<VsSpecialColorTable.KnownColors, VSSYSCOLOREX?> myMapKnownColorToVs = new Dictionary<VsSpecialColorTable.KnownColors, VSSYSCOLOREX?>
    {
      { VsSpecialColorTable.KnownColors.ToolWindowTabSelectedTextActive      , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER },
      { VsSpecialColorTable.KnownColors.ToolWindowTabSelectedTextInactive    , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_BORDER },
      { VsSpecialColorTable.KnownColors.ToolWindowTabDefaultTextActive       , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_BORDER },
      { VsSpecialColorTable.KnownColors.ToolWindowTabDefaultTextInactive     , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER },
      { VsSpecialColorTable.KnownColors.ToolWindowTabDefaultTextHover        , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER },
      { VsSpecialColorTable.KnownColors.ToolWindowTabSelectedTextHover       , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowBackground                 , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_DRAGHANDLE_SHADOW },
      { VsSpecialColorTable.KnownColors.ToolWindowCaptionActive              , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_DRAGHANDLE },
      { VsSpecialColorTable.KnownColors.ToolWindowContentGradientBegin       , VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN },
      { VsSpecialColorTable.KnownColors.ToolWindowContentGradientEnd         , VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTEND },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBackground     , VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_ICONBACKGROUND },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBackgroundHover, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_ICONBACKGROUND },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBackgroundDown , VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_ICONBACKGROUND },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBorderHover    , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBorderDown     , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVER },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBorderHoverDown, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBorderDownHover, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON },
      { VsSpecialColorTable.KnownColors.ToolWindowContentCheckBorderSelected , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_HOVEROVERSELECTEDICON },
      { VsSpecialColorTable.KnownColors.ToolWindowTabHighlightBorder         , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowTabHighlightBackground     , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowTabHighlightGradientBegin  , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowTabSelectedBackgroundActive, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_OPTIONS_BACKGROUND },
      { VsSpecialColorTable.KnownColors.ToolWindowTabSelectedBackgroundInactive, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_OPTIONS_BACKGROUND },
      { VsSpecialColorTable.KnownColors.ToolWindowTabSelectedBackgroundHover, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_OPTIONS_BACKGROUND },
      { VsSpecialColorTable.KnownColors.ToolWindowTabDefaultBackgroundHover  , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowTabDefaultBackgroundActive , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowTabDefaultBackgroundInactive, VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_SELECTED },
      { VsSpecialColorTable.KnownColors.ToolWindowHighlightGradientBegin     , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_BEGIN },
      { VsSpecialColorTable.KnownColors.ToolWindowHighlightGradientEnd       , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_END },
      { VsSpecialColorTable.KnownColors.ToolWindowHighlightGradientMiddle    , VSSYSCOLOREX.VSCOLOR_08_COMMANDBAR_GRADIENT_MIDDLE },
      { VsSpecialColorTable.KnownColors.ToolWindowContentActiveHighlightBorder, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BORDER },
      { VsSpecialColorTable.KnownColors.ToolWindowContentActiveHighlightBackground, VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN },
      { VsSpecialColorTable.KnownColors.PanelBorder                          , VSSYSCOLOREX.VSCOLOR_10_COMMANDBAR_TOOLBAR_BORDER },
      { VsSpecialColorTable.KnownColors.ControlDarkDark                      , null },
      { VsSpecialColorTable.KnownColors.ControlDark                          , null },
      { VsSpecialColorTable.KnownColors.ControlLightControlLight             , VSSYSCOLOREX.VSCOLOR_08_ENVIRONMENT_BACKGROUND_GRADIENTEND },
      { VsSpecialColorTable.KnownColors.PanelActiveCaptionText               , VSSYSCOLOREX.VSCOLOR_10_STATUSBAR_TEXT },
    };

    /// <summary>
    /// Writes only the colors the shell returns successfully, so a failed query leaves the existing
    /// table entry in place.
    /// </summary>
    public static void PopulateVsSpecialColorTable(IVsUIShell2 vsUiShell2)
    {
      myMapKnownColorToVs.Where(pair => pair.Value.HasValue).ForEach(pair =>
      {
        if (pair.Key == VsSpecialColorTable.KnownColors.PanelActiveCaptionText)
          Logger.LogMessage("Aaa.");

        uint color;
        // On success, the out value holds a Win32 COLORREF; the returned code is cast to HResults
        // only to test for success.
        var hr = (HResults) vsUiShell2.GetVSSysColorEx((int) pair.Value.Value, out color);
        // FromWin32 reads the value as 0x00BBGGRR, so 0x000000FF becomes red.
        if (hr.Succeeded())
          VsSpecialColorTable.ColorTable[pair.Key] = ColorTranslator.FromWin32((int) color);
      });

      // Runs after the loop whatever the outcome, so the special table is used even if no lookup
      // succeeded.
      VsSpecialColorTable.OverrideUseBaseColorTable = false;
    }
  }

  /// <summary>
  /// Reads fonts from Visual Studio's font and color storage, text manager and locale service, and
  /// refreshes them after Tools Options runs.
  /// </summary>
  [ShellComponent]
  public class VsFontsManager : FontsManager
  {
    private readonly Lifetime myLifetime;
    private readonly IVsFontAndColorStorage myVsFontAndColorStorage;
    private readonly IUIHostLocale myIuiHostLocale;
    private readonly JetDispatcher myPrimaryDispatcher;
    private readonly IVsTextManager myVsTextManager;
    /// <summary>
    /// Kept in a field so the event source the handler is attached to stays referenced while the
    /// handler is attached.
    /// </summary>
    private readonly CommandEvents myToolsOptionsCommandEvents;

    public VsFontsManager(Lifetime lifetime,
      IVsFontAndColorStorage vsFontAndColorStorage,
      EnvDTE.DTE dte,
      IUIHostLocale iuiHostLocale,
      IThreading threading,
      IVsTextManager vsTextManager)
      : base(lifetime)
    {
      myLifetime = lifetime;
      myVsFontAndColorStorage = vsFontAndColorStorage;
      myIuiHostLocale = iuiHostLocale;
      myPrimaryDispatcher = threading.Dispatcher;
      myVsTextManager = vsTextManager;

      // The list and tip fonts are set only here from the menu font; UpdateFonts never refreshes
      // them.
      ListFont.Value = GetFont(lifetime, () => SystemInformation.MenuFont);
      TipFont.Value = GetFont(lifetime, () => SystemInformation.MenuFont);

      // The "B" format gives the brace-wrapped GUID string that get_CommandEvents takes, and the
      // ID selects the Tools Options command.
      myToolsOptionsCommandEvents = dte.Events.get_CommandEvents(VSConstants.GUID_VSStandardCommandSet97.ToString("B"), (int) VSConstants.VSStd97CmdID.ToolsOptions);

      // Attaches the handler now and detaches it when the lifetime ends.
      myLifetime.AddBracket(() => myToolsOptionsCommandEvents.AfterExecute += OnAfterExecuteToolsOptions,
        () => myToolsOptionsCommandEvents.AfterExecute -= OnAfterExecuteToolsOptions);

      // Must come after the fields it reads are assigned, because UpdateFonts uses the text
      // manager, storage, locale and dispatcher.
      UpdateFonts();
    }

    private void UpdateFonts()
    {
      // Font properties are only changed on the primary dispatcher thread; this assert fails if
      // the refresh arrives on any other thread.
      myPrimaryDispatcher.AssertAccess();

      // The ?? keeps the property's current font when the lookup returns null, instead of dropping
      // straight to the default.
      DefaultCodeFont.Value = GetFont(myLifetime,
        () => GetVSEditorFont(myVsTextManager) ?? DefaultCodeFont.Value);

      LookupFont.Value = GetFont(myLifetime,
        () => GetVSStatementCompletionFont(myVsFontAndColorStorage) ?? LookupFont.Value);

      // Read once so the dialog and menu fonts come from a single locale query.
      Font dialogFontFronVisualStudio = GetDialogFont(myIuiHostLocale);

      DialogFont.Value = GetFont(myLifetime,
        () => dialogFontFronVisualStudio ?? DialogFont.Value);

      MenuFont.Value = GetFont(myLifetime,
        () => dialogFontFronVisualStudio ?? MenuFont.Value);
    }

    private static readonly Guid CompletionFontsAndColorsCategoryGuid = new Guid("{C1614BB1-734F-4a31-BD42-5AE6275E16D2}");
    private static readonly Guid TextEditorFontsAndColorsCategoryGuid = new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");

    /// <summary>
    /// Runs the getter and silently swallows any exception it throws. If the getter throws or
    /// returns null, the result is SystemFonts.DefaultFont. The returned font is registered for
    /// disposal when the lifetime ends, so callers must not dispose it.
    /// </summary>
    private static Font GetFont(
      Lifetime lifetime,
      Func<Font> getter)
    {
      Font font = null;
      Logger.CatchSilent(() => font = getter());
      if (font == null)
        font = SystemFonts.DefaultFont;
      lifetime.AddDispose(font);
      return font;
    }

    /// <summary>
    /// The parameters match the AfterExecute delegate and are ignored; any run of Tools Options
    /// triggers a full refresh.
    /// </summary>
    private void OnAfterExecuteToolsOptions(string guid, int id, object customIn, object customOut)
    {
      UpdateFonts();
    }

    private static Font GetVSStatementCompletionFont(IVsFontAndColorStorage vsFontAndColorStorage)
    {
      IVsFontAndColorStorage vsColorFontStorage = vsFontAndColorStorage;

      Guid guidCompletionFontsAndColorsCategory = CompletionFontsAndColorsCategoryGuid;

      // Tries read-only first, then retries with defaults loaded. If both fail, the method returns
      // the menu font without opening the category, so no close is needed.
      int hr = vsColorFontStorage.OpenCategory(ref guidCompletionFontsAndColorsCategory, (uint) __FCSTORAGEFLAGS.FCSF_READONLY);
      if (hr != VSConstants.S_OK)
        hr = vsColorFontStorage.OpenCategory(ref guidCompletionFontsAndColorsCategory, (uint) (__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS));
      if (hr != VSConstants.S_OK)
        return SystemInformation.MenuFont;

      // One-element arrays act as the COM out buffers for the font description.
      var pfLogFONTW = new LOGFONTW[1];
      FontInfo[] arrFontInfo = new FontInfo[1];
      vsColorFontStorage.GetFont(pfLogFONTW, arrFontInfo);

      Font result;

      // A failed conversion is logged and replaced by the menu font, and the category is closed
      // after either branch.
      try
      {
        result = Font.FromLogFont(pfLogFONTW[0]);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        result = SystemInformation.MenuFont;
      }

      vsColorFontStorage.CloseCategory();
      return result;
    }

    /// <summary>
    /// Asks the text manager for the text editor category's regular view font. If the query throws
    /// or the handle cannot be converted, it returns a 10-point generic monospace font.
    /// </summary>
    public static unsafe Font GetVSEditorFont(IVsTextManager vsTextManager)
    {
      var preferences = new FONTCOLORPREFERENCES[1];
      preferences[0].pguidColorService = IntPtr.Zero;
      Guid textEditorCategoryGuid = TextEditorFontsAndColorsCategoryGuid;
      // Both pointers hold the address of a local GUID, which is valid only until this method
      // returns, so it is used only by the call below.
      preferences[0].pguidColorCategory = preferences[0].pguidFontCategory = new IntPtr(&textEditorCategoryGuid);

      try
      {
        // Passing null for the other preference arrays limits the request to font and color
        // preferences.
        vsTextManager.GetUserPreferences(null, null, null, preferences);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        return new Font(FontFamily.GenericMonospace, 10);
      }

      FONTCOLORPREFERENCES fontColorPreferences = preferences[0];

      try
      {
        // Wraps the HFONT handle the text manager filled in; an ArgumentException, for example
        // from an unusable handle, falls back to monospace.
        return Font.FromHfont(fontColorPreferences.hRegularViewFont);
      }
      catch (ArgumentException)
      {
        // ignored                
        return new Font(FontFamily.GenericMonospace, 10);
      }
    }

    /// <summary>
    /// Can return null; UpdateFonts then keeps the current dialog and menu fonts.
    /// </summary>
    private static Font GetDialogFont(IUIHostLocale iuiHostLocale)
    {
      IUIHostLocale iuiHostLoccaleLocale = iuiHostLocale;

      var dialogFont = new UIDLGLOGFONT[1];
      iuiHostLoccaleLocale.GetDialogFont(dialogFont);
      UIDLGLOGFONT uidlgFont = dialogFont[0];

      var buffer = new System.Text.StringBuilder();

      // The face name is at most 32 UTF-16 units and ends at the first zero. Units for "Ab"
      // followed by zero give "Ab"; with no zero, all 32 are kept.
      for (int i = 0; i < 32; ++i)
      {
        ushort c = uidlgFont.lfFaceName[i];
        if (c == 0)
        {
          break;
        }

        buffer.Append((char) c);
      }

      // An empty face name is only logged, and the conversion below is still attempted with that
      // empty name.
      if (buffer.Length == 0)
      {
        Logger.LogMessage("Unable to get face name of VS dialog font.");
      }

      // Copied field by field because UIDLGLOGFONT keeps the face name as a ushort array, while
      // LOGFONT takes the string built above.
      var logFont = new LOGFONT
      {
        lfHeight = uidlgFont.lfHeight,
        lfWidth = uidlgFont.lfWidth,
        lfEscapement = uidlgFont.lfEscapement,
        lfOrientation = uidlgFont.lfOrientation,
        lfWeight = uidlgFont.lfWeight,
        lfItalic = uidlgFont.lfItalic,
        lfUnderline = uidlgFont.lfUnderline,
        lfStrikeOut = uidlgFont.lfStrikeOut,
        lfCharSet = uidlgFont.lfCharSet,
        lfOutPrecision = uidlgFont.lfOutPrecision,
        lfClipPrecision = uidlgFont.lfClipPrecision,
        lfQuality = uidlgFont.lfQuality,
        lfPitchAndFamily = uidlgFont.lfPitchAndFamily,
        lfFaceName = buffer.ToString()
      };

      try
      {
        // An ArgumentException gives null instead of a font.
        return Font.FromLogFont(logFont);
      }
      catch (ArgumentException)
      {
        // ignored                
        return null;
      }
    }
  }

  /// <summary>
  /// Links the host status bar model with the DTE status bar in both directions for the length of
  /// the lifetime.
  /// </summary>
  [ShellComponent]
  public class VsStatusBarTextCommon
  {
    public VsStatusBarTextCommon(Lifetime lifetime,
                                 IStatusBar statusbar,
                                 SubclassedStatusBar subclassedStatusBar,
                                 EnvDTE.DTE dte,
                                 IThreading threading)
    {
      EnvDTE.StatusBar dteStatusBar = dte.StatusBar;
      var dispatcher = threading.Dispatcher;

      // UPDATE VS STATUS BAR FROM SYNELIO
      statusbar.Text.Change.Advise_HasNew(lifetime, args =>
        {
          dispatcher.AssertAccess();

          // Empty text clears the DTE status bar instead of writing an empty string to it.
          if (StringUtil.IsEmpty(args.New))
            dteStatusBar.Clear();
          else
            dteStatusBar.Text = args.New;
        });

      statusbar.IsEmphasized.Change.Advise_HasNew(lifetime, args =>
        {
          dispatcher.AssertAccess();
          // The emphasis flag maps directly to DTE highlighting, on when true and off when false.
          dteStatusBar.Highlight(args.New);
        });

      // UPDATE SYNELIO STATUS BAR FROM VS
      subclassedStatusBar.UpdateStatusBarRequested.Advise(lifetime, () =>
        {
          // DTE is reached only on the primary dispatcher thread; the current DTE text is written
          // back into the model's Text property.
          dispatcher.AssertAccess();
          statusbar.Text.Value = dteStatusBar.Text;
        });
    }
  }

  /// <summary>
  /// A ThemeColor created from a name and a default color, with alpha blending off unless the
  /// caller asks for it.
  /// </summary>
  public class VsThemeColor : ThemeColor
  {
    public VsThemeColor([NotNull] string name, Color defaultColor, bool alphaAllowed = false)
      : base(name, defaultColor, alphaAllowed)
    {}

    /// <summary>
    /// Defaults to opaque black, and alpha is not allowed.
    /// </summary>
    public static readonly VsThemeColor QuickInfoForeground = new VsThemeColor("QuickInfoForeground", Color.Black);
  }
}
