/*
 * Defines the named colours a theme can supply, each a static ThemeColor that records a four-byte
 * default colour and whether alpha is allowed, and adds itself to one shared static list as it is
 * built. EnumerateColors hands out that list, so the field declarations below set both the set of
 * colours and their order. The list field must come first, because static initialisers run in
 * textual order and every constructor appends to it. StatusBarColorsManager asks an
 * IColorThemeManager for live properties of the two status bar entries and hands them out as one
 * background/foreground pair.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Components.Theming
{
  // Valid colors to ask for
  public class ThemeColor : EnumPattern
  {
    /// <summary>
    /// Must stay declared before all the static colour fields: static fields initialise in textual
    /// order, and every constructor call adds to this list.
    /// </summary>
    private static IList<ThemeColor> ourColorList = new List<ThemeColor>();

    /// <summary>
    /// Each instance registers itself in the shared colour list when created, so these fields
    /// define what EnumerateColors yields, in declaration order.
    /// </summary>
    public static readonly ThemeColor TextBoxBackground = new ThemeColor("TextBoxBackground", Color.White);
    /// <summary>
    /// ThemeManager.CreateTheme assigns none of the entries from TextBoxBackground through
    /// ScrollBarBackground. Their bytes come straight from these defaults, so Color.Blue here is
    /// stored as {255, 0, 0, 255}.
    /// </summary>
    public static readonly ThemeColor ControlLinkText = new ThemeColor("ControlLinkText", Color.Blue);
    public static readonly ThemeColor ControlLinkTextPressed = new ThemeColor("ControlLinkTextPressed", Color.Red);
    /// <summary>
    /// A system colour is read when the static field is initialised, and its bytes are copied then.
    /// A later change to the Windows highlight colour does not alter this default.
    /// </summary>
    public static readonly ThemeColor Highlight = new ThemeColor("Highlight", SystemColors.Highlight);
    public static readonly ThemeColor HighlightText = new ThemeColor("HighlightText", SystemColors.HighlightText);
    
    // For new controls
    public static readonly ThemeColor Background = new ThemeColor("Background", SystemColors.Window);
    /// <summary>
    /// Background and Window are two separate entries with the same default. Each is registered, so
    /// EnumerateColors yields both.
    /// </summary>
    public static readonly ThemeColor Window = new ThemeColor("Window", SystemColors.Window);
    public static readonly ThemeColor WindowText = new ThemeColor("WindowText", SystemColors.WindowText);
    /// <summary>
    /// LightGray is stored as {255, 211, 211, 211}.
    /// </summary>
    public static readonly ThemeColor DisabledText = new ThemeColor("DisabledText", Color.LightGray);

    // ScrollBar (GenericControls)
    public static readonly ThemeColor ScrollBarBackground = new ThemeColor("ScrollBarBackground", SystemColors.Control);

    // TabStrip
    public static readonly ThemeColor TabStripBackground = new ThemeColor("TabStripBackground", Color.Violet);

    // GenericControls.TabStrip.TabStripItem 
    public static readonly ThemeColor TabStripDisabledBackground = new ThemeColor("TabStripDisabledBackground", Color.LightYellow);
    /// <summary>
    /// CreateTheme overwrites every tab strip entry from the professional colour table and system
    /// colours, so these bright defaults are not what its themes carry.
    /// </summary>
    public static readonly ThemeColor TabStripDisabledForeground = new ThemeColor("TabStripDisabledForeground", Color.White);
    public static readonly ThemeColor TabStripDisabledBorder = new ThemeColor("TabStripDisabledBorder", Color.LightYellow);
    
    public static readonly ThemeColor TabStripMouseOverBackground = new ThemeColor("TabStripMouseOverBackground", Color.LightYellow);
    public static readonly ThemeColor TabStripMouseOverForeground = new ThemeColor("TabStripMouseOverForeground", Color.White);
    public static readonly ThemeColor TabStripMouseOverBorder = new ThemeColor("TabStripMouseOverBorder", Color.LightYellow);
    
    public static readonly ThemeColor TabStripItemBackground = new ThemeColor("TabStripItemBackground", Color.Violet);
    public static readonly ThemeColor TabStripItemForeground = new ThemeColor("TabStripItemForeground", Color.YellowGreen);
    public static readonly ThemeColor TabStripItemBorder = new ThemeColor("TabStripItemBorder", Color.Silver);
    
    public static readonly ThemeColor TabStripItemActiveBackground = new ThemeColor("TabStripItemActiveBackground", Color.Brown);
    public static readonly ThemeColor TabStripItemActiveForeground = new ThemeColor("TabStripItemActiveForeground", Color.Yellow);
    public static readonly ThemeColor TabStripItemActiveBorder = new ThemeColor("TabStripItemActiveBorder", Color.Red);

    // Toolbar.Toolbar
    public static readonly ThemeColor ToolbarBackgroundGradientBegin = new ThemeColor("ToolbarBackgroundGradientBegin", Color.Green);
    /// <summary>
    /// In CreateTheme the middle and end stops take the tool strip gradient colours, and the
    /// foreground takes ControlText.
    /// </summary>
    public static readonly ThemeColor ToolbarBackgroundGradientMiddle = new ThemeColor("ToolbarBackgroundGradientMiddle", Color.Red);
    public static readonly ThemeColor ToolbarBackgroundGradientEnd = new ThemeColor("ToolbarBackgroundGradientEnd", Color.Yellow);
    public static readonly ThemeColor ToolbarForeground = new ThemeColor("ToolbarForeground", Color.LightGreen);

    // Toolbar
    public static readonly ThemeColor ToolbarSeparatorDark = new ThemeColor("ToolbarSeparatorDark", Color.Violet);
    /// <summary>
    /// The dark separator source is also used for ContextMenuSeparator, so the two match in
    /// CreateTheme themes.
    /// </summary>
    public static readonly ThemeColor ToolbarSeparatorLight = new ThemeColor("ToolbarSeparatorLight", Color.Yellow);

    //Toolbar.ToolbarButton
    public static readonly ThemeColor ToolbarItemPressedBackgroundGradientBegin = new ThemeColor("ToolbarItemPressedBackgroundGradientBegin", Color.HotPink);
    /// <summary>
    /// Both pressed gradient stops default to HotPink, {255, 255, 105, 180}, so an unthemed pressed
    /// button is drawn flat.
    /// </summary>
    public static readonly ThemeColor ToolbarItemPressedBackgroundGradientEnd = new ThemeColor("ToolbarItemPressedBackgroundGradientEnd", Color.HotPink);
    public static readonly ThemeColor ToolbarItemPressedForeground = new ThemeColor("ToolbarItemPressedForeground", Color.LightPink);
    public static readonly ThemeColor ToolbarItemPressedBorder = new ThemeColor("ToolbarItemPressedBorder", Color.DeepPink);

    /// <summary>
    /// The hovered stops share one default as well. CreateTheme gives them the selected-button
    /// gradient and its highlight border.
    /// </summary>
    public static readonly ThemeColor ToolbarItemHoveredBackgroundGradientBegin = new ThemeColor("ToolbarItemHoveredBackgroundGradientBegin", Color.Yellow);
    public static readonly ThemeColor ToolbarItemHoveredBackgroundGradientEnd = new ThemeColor("ToolbarItemHoveredBackgroundGradientEnd", Color.Yellow);
    public static readonly ThemeColor ToolbarItemHoveredForeground = new ThemeColor("ToolbarItemHoveredForeground", Color.LightYellow);
    public static readonly ThemeColor ToolbarItemHoveredBorder = new ThemeColor("ToolbarItemHoveredBorder", Color.YellowGreen);

    /// <summary>
    /// CreateTheme fills the checked entries from the checked-button gradient and highlight border.
    /// </summary>
    public static readonly ThemeColor ToolbarItemCheckedBackgroundGradientBegin = new ThemeColor("ToolbarItemCheckedBackgroundGradientBegin", Color.Red);
    public static readonly ThemeColor ToolbarItemCheckedBackgroundGradientEnd = new ThemeColor("ToolbarItemCheckedBackgroundGradientEnd", Color.Red);
    public static readonly ThemeColor ToolbarItemCheckedForeground = new ThemeColor("ToolbarItemCheckedForeground", Color.PaleVioletRed);
    public static readonly ThemeColor ToolbarItemCheckedBorder = new ThemeColor("ToolbarItemCheckedBorder", Color.DarkRed);

    // Toolbar.ToolbarComboBoxItem
    public static readonly ThemeColor ToolbarComboBoxBackground = new ThemeColor("ToolbarComboBoxBackground", Color.Pink);
    /// <summary>
    /// In CreateTheme the combo box foreground is ControlText and its border is the tool strip
    /// border.
    /// </summary>
    public static readonly ThemeColor ToolbarComboBoxForeground = new ThemeColor("ToolbarComboBoxForeground", Color.GreenYellow);
    public static readonly ThemeColor ToolbarComboBoxBorder = new ThemeColor("ToolbarComboBoxBorder", Color.HotPink);

    /// <summary>
    /// CreateTheme gives the popup entries the same three sources as the plain combo box entries
    /// above.
    /// </summary>
    public static readonly ThemeColor ToolbarComboBoxPopupBackground = new ThemeColor("ToolbarComboBoxPopupBackground", Color.Pink);
    public static readonly ThemeColor ToolbarComboBoxPopupForeground = new ThemeColor("ToolbarComboBoxPopupForeground", Color.GreenYellow);
    public static readonly ThemeColor ToolbarComboBoxPopupBorder = new ThemeColor("ToolbarComboBoxPopupBorder", Color.GreenYellow);

    /// <summary>
    /// The checked combo box entries reuse the sources of the toolbar checked gradient begin and
    /// checked border.
    /// </summary>
    public static readonly ThemeColor ToolbarComboBoxCheckedBackground = new ThemeColor("ToolbarComboBoxCheckedBackground", Color.Red);
    public static readonly ThemeColor ToolbarComboBoxCheckedForeground = new ThemeColor("ToolbarComboBoxCheckedForeground", Color.Green);
    public static readonly ThemeColor ToolbarComboBoxCheckedBorder = new ThemeColor("ToolbarComboBoxCheckedBorder", Color.Blue);

    /// <summary>
    /// Hovered combo box entries keep the drop-down background and borrow the hovered button's
    /// highlight border.
    /// </summary>
    public static readonly ThemeColor ToolbarComboBoxHoveredBackground = new ThemeColor("ToolbarComboBoxHoveredBackground", Color.Orange);
    public static readonly ThemeColor ToolbarComboBoxHoveredForeground = new ThemeColor("ToolbarComboBoxHoveredForeground", Color.Green);
    public static readonly ThemeColor ToolbarComboBoxHoveredBorder = new ThemeColor("ToolbarComboBoxHoveredBorder", Color.Yellow);

    /// <summary>
    /// Here the foreground is declared before the background, unlike its neighbours. Since the list
    /// follows declaration order, EnumerateColors yields these three in this order too.
    /// </summary>
    public static readonly ThemeColor ToolbarComboBoxItemSelectedForeground = new ThemeColor("ToolbarComboBoxItemSelectedForeground", Color.Green);
    public static readonly ThemeColor ToolbarComboBoxItemSelectedBackground = new ThemeColor("ToolbarComboBoxItemSelectedBackground", Color.Red);
    public static readonly ThemeColor ToolbarComboBoxItemSelectedBorder = new ThemeColor("ToolbarComboBoxItemSelectedBorder", Color.Yellow);

    // ContextMenu.ContextMenuItem
    public static readonly ThemeColor ContextMenuBorder = new ThemeColor("ContextMenuBorder", Color.DarkOrange);

    /// <summary>
    /// CreateTheme assigns these three twice, first in its toolbar block and again in its context
    /// menu block. The later MenuText and GrayText values are the ones kept.
    /// </summary>
    public static readonly ThemeColor ContextMenuForeground = new ThemeColor("ContextMenuForeground", Color.OrangeRed);
    public static readonly ThemeColor ContextMenuForegroundMouseOver = new ThemeColor("ContextMenuForegroundMouseOver", Color.Yellow);
    public static readonly ThemeColor ContextMenuForegroundInactive = new ThemeColor("ContextMenuForegroundInactive", Color.LightGoldenrodYellow);

    // ContextMenu.NewContextMenu
    public static readonly ThemeColor ContextMenuBackgroundGradientBegin = new ThemeColor("ContextMenuBackgroundGradientBegin", Color.Orange);
    /// <summary>
    /// The menu background takes the menu strip gradient, and the separator takes the same dark
    /// separator colour as the toolbar.
    /// </summary>
    public static readonly ThemeColor ContextMenuBackgroundGradientEnd = new ThemeColor("ContextMenuBackgroundGradientEnd", Color.LightYellow);
    public static readonly ThemeColor ContextMenuSeparator = new ThemeColor("ContextMenuSeparator", Color.MediumPurple);

    /// <summary>
    /// One menu item border colour serves both this entry and ContextMenuItemPressedBorder in
    /// CreateTheme.
    /// </summary>
    public static readonly ThemeColor ContextMenuItemMouseOverBorder = new ThemeColor("ContextMenuItemMouseOverBorder", Color.DarkRed);
    /// <summary>
    /// These four gradient stops pass alphaAllowed as true, unlike nearly every other entry.
    /// </summary>
    public static readonly ThemeColor ContextMenuItemMouseOverBackgroundGradientBegin = new ThemeColor("ContextMenuItemMouseOverBackgroundGradientBegin", Color.Blue, true);
    /// <summary>
    /// Lime is stored as {255, 0, 255, 0}. The alpha flag is recorded on the instance, but this
    /// file does not read it.
    /// </summary>
    public static readonly ThemeColor ContextMenuItemMouseOverBackgroundGradientMiddle1 = new ThemeColor("ContextMenuItemMouseOverBackgroundGradientMiddle1", Color.Lime, true);
    public static readonly ThemeColor ContextMenuItemMouseOverBackgroundGradientMiddle2 = new ThemeColor("ContextMenuItemMouseOverBackgroundGradientMiddle2", Color.Orange, true);
    public static readonly ThemeColor ContextMenuItemMouseOverBackgroundGradientEnd = new ThemeColor("ContextMenuItemMouseOverBackgroundGradientEnd", Color.BurlyWood, true);

    /// <summary>
    /// The pressed menu item stops come from the three pressed menu item gradient colours.
    /// </summary>
    public static readonly ThemeColor ContextMenuItemPressedBorder = new ThemeColor("ContextMenuItemPressedBorder", Color.Black);
    public static readonly ThemeColor ContextMenuItemPressedBackgroundGradientBegin = new ThemeColor("ContextMenuItemPressedBackgroundGradientBegin", Color.HotPink);
    public static readonly ThemeColor ContextMenuItemPressedBackgroundGradientMiddle = new ThemeColor("ContextMenuItemPressedBackgroundGradientMiddle", Color.Lime);
    public static readonly ThemeColor ContextMenuItemPressedBackgroundGradientEnd = new ThemeColor("ContextMenuItemPressedBackgroundGradientEnd", Color.Indigo);

    /// <summary>
    /// The icon column gradient is taken from the image margin's three gradient stops.
    /// </summary>
    public static readonly ThemeColor ContextMenuIconBackgroundGradientBegin = new ThemeColor("ContextMenuIconBackgroundGradientBegin", Color.Orange);
    public static readonly ThemeColor ContextMenuIconBackgroundGradientMiddle = new ThemeColor("ContextMenuIconBackgroundGradientMiddle", Color.Red);
    public static readonly ThemeColor ContextMenuIconBackgroundGradientEnd = new ThemeColor("ContextMenuIconBackgroundGradientEnd", Color.LawnGreen);

    // Tooltips
    public static readonly ThemeColor TooltipBackground = new ThemeColor("TooltipBackground", Color.Violet);
    /// <summary>
    /// CreateTheme maps these to the system Info, InfoText and ActiveBorder colours.
    /// </summary>
    public static readonly ThemeColor TooltipForeground = new ThemeColor("TooltipForeground", Color.Yellow);
    public static readonly ThemeColor TooltipBorder = new ThemeColor("TooltipBorder", Color.Red);

    /// <summary>
    /// The tool window and its tree both take Window and WindowText, so the tree blends into the
    /// window around it.
    /// </summary>
    public static readonly ThemeColor ToolWindowBackground = new ThemeColor("ToolWindowBackground", Color.IndianRed);
    public static readonly ThemeColor ToolWindowForeground = new ThemeColor("ToolWindowForeground", Color.Yellow);
    public static readonly ThemeColor ToolWindowTreeBackground = new ThemeColor("ToolWindowTreeBackground", Color.Orange);
    public static readonly ThemeColor ToolWindowTreeForeground = new ThemeColor("ToolWindowTreeForeground", Color.Blue);
    
    /// <summary>
    /// Background and border both take Highlight, so an active selected row shows no separate
    /// outline.
    /// </summary>
    public static readonly ThemeColor ToolWindowSelectedActiveTreeItemBackground = new ThemeColor("ToolWindowSelectedActiveTreeItemBackground", Color.DeepPink);
    public static readonly ThemeColor ToolWindowSelectedActiveTreeItemBorder = new ThemeColor("ToolWindowSelectedActiveTreeItemBorder", Color.Green);
    public static readonly ThemeColor ToolWindowSelectedActiveTreeItemForeground = new ThemeColor("ToolWindowSelectedActiveTreeItemForeground", Color.Indigo);

    /// <summary>
    /// The inactive selection likewise uses Control for both background and border, with
    /// ControlText for its text.
    /// </summary>
    public static readonly ThemeColor ToolWindowSelectedInactiveTreeItemBackground = new ThemeColor("ToolWindowSelectedInactiveTreeItemBackground", Color.Black);
    public static readonly ThemeColor ToolWindowSelectedInactiveTreeItemBorder = new ThemeColor("ToolWindowSelectedInactiveTreeItemBorder", Color.Aquamarine);
    public static readonly ThemeColor ToolWindowSelectedInactiveTreeItemForeground = new ThemeColor("ToolWindowSelectedInactiveTreeItemForeground", Color.Blue);

    /// <summary>
    /// CreateTheme does not assign the dialog footer entries. Only a registered filler could set
    /// them in its themes.
    /// </summary>
    public static readonly ThemeColor DialogFooterBackground = new ThemeColor("DialogFooterBackground", Color.Silver);
    public static readonly ThemeColor DialogFooterForeground = new ThemeColor("DialogFooterForeground", Color.Black);
    
    //Status Bar
    public static readonly ThemeColor StatusBarBackground = new ThemeColor("StatusBarBackground", Color.Pink);
    /// <summary>
    /// These are the two entries that StatusBarColorsManager turns into live properties.
    /// </summary>
    public static readonly ThemeColor StatusBarForeground = new ThemeColor("StatusBarForeground", Color.PowderBlue);

    /// <summary>
    /// All three indicator entries default to the same gray. CreateTheme splits them into Control,
    /// ControlText and ControlDark.
    /// </summary>
    public static readonly ThemeColor SolutionWideAnalysisErrorsIndicatorBackground = new ThemeColor("SolutionWideAnalysisErrorsIndicatorBackground", Color.Gray);
    public static readonly ThemeColor SolutionWideAnalysisErrorsIndicatorForeground = new ThemeColor("SolutionWideAnalysisErrorsIndicatorForeground", Color.Gray);
    public static readonly ThemeColor SolutionWideAnalysisErrorsIndicatorSeparator = new ThemeColor("SolutionWideAnalysisErrorsIndicatorSeparator", Color.Gray);
    
    // unit tests session status
    public static readonly ThemeColor UnitTestSessionStatusStripBackground = new ThemeColor("UnitTestSessionStatusStripBackground", Color.Gray);
    /// <summary>
    /// CreateTheme sets this strip to Control and ControlText.
    /// </summary>
    public static readonly ThemeColor UnitTestSessionStatusStripForeground = new ThemeColor("UnitTestSessionStatusStripForeground", Color.Black);

    /// <summary>
    /// This is fixed at construction. Among the fields declared here, only the four context-menu
    /// hover stops set it.
    /// </summary>
    public bool AlphaAllowed { get; private set; }

    /// <summary>
    /// Registers the new instance in the shared list; every instance ever constructed stays in that
    /// list.
    /// </summary>
    public ThemeColor([NotNull] string name, bool alphaAllowed = false)
      : base(name)
    {
      // The flag is stored before registration, so the list never holds an instance whose alpha
      // setting is still unset.
      AlphaAllowed = alphaAllowed;
      // Registration happens before DefaultColor is assigned below. Cyan, 0xFF00FFFF, comes out of
      // GetBytes as {255, 255, 0, 255} on little-endian machines, whereas A, R, G, B order would
      // give {255, 0, 255, 255}.
      ourColorList.Add(this);
      // Without an explicit default the colour falls back to cyan. GetBytes yields the platform's
      // byte order, which on little-endian machines is B, G, R, A rather than the A, R, G, B order
      // used by the other constructor.
      DefaultColor = BitConverter.GetBytes(Color.Cyan.ToArgb());
    }

    /// <summary>
    /// The chained constructor registers the instance and stores cyan first. With Color.Red this
    /// body then replaces the bytes with {255, 255, 0, 0}.
    /// </summary>
    public ThemeColor([NotNull] string name, Color defaultColor, bool alphaAllowed = false)
      : this(name, alphaAllowed)
    {
      // Overwrites the cyan fallback set by the chained constructor, in A, R, G, B order.
      DefaultColor = new[] { defaultColor.A, defaultColor.R, defaultColor.G, defaultColor.B };
    }

    /// <summary>
    /// Returns the live list itself, so a ThemeColor created while a caller is enumerating will
    /// make that enumeration fail.
    /// </summary>
    public static IEnumerable<ThemeColor> EnumerateColors()
    {
      // Reading the list forces the static fields to initialise, so every entry declared above is
      // present by the time a caller sees it. Instances built later through the public
      // constructors are appended after them.
      return ourColorList;
    }

    /// <summary>
    /// This always holds four bytes. Every field in this class uses the colour constructor, so
    /// their defaults are in A, R, G, B order.
    /// </summary>
    public byte[] DefaultColor { get; private set; }
  }

  /// <summary>
  /// As a shell component it is built with the lifetime and theme manager shown below. Its two
  /// properties stop following the theme when that lifetime ends.
  /// </summary>
  [ShellComponent]
  public class StatusBarColorsManager : IStatusBarColorsManager
  {
    /// <summary>
    /// The parameterless constructor leaves the colour pair unset, so CurrentStatusBarColors
    /// returns an empty pair unless a subclass overrides it.
    /// </summary>
    protected StatusBarColorsManager()
    {
    }

    /// <summary>
    /// The theme manager is dereferenced right away, so passing null throws here despite the
    /// missing argument check.
    /// </summary>
    public StatusBarColorsManager(Lifetime lifetime, [NotNull] IColorThemeManager themeManager)
    {
      // The pair holds background first and foreground second; both are live properties that
      // update with the theme for the given lifetime.
      myCurrentStatusBarColors = new Pair<IProperty<EitherColor>, IProperty<EitherColor>>(
        themeManager.CreateLiveColor(lifetime, ThemeColor.StatusBarBackground),
        themeManager.CreateLiveColor(lifetime, ThemeColor.StatusBarForeground)
      );
    }

    /// <summary>
    /// Each call returns the same two property instances. A caller should subscribe to them rather
    /// than reread this after a theme change.
    /// </summary>
    public virtual Pair<IProperty<EitherColor>, IProperty<EitherColor>> CurrentStatusBarColors
    {
      get { return myCurrentStatusBarColors; }
    }

    /// <summary>
    /// This is readonly and assigned only by the public constructor.
    /// </summary>
    private readonly Pair<IProperty<EitherColor>, IProperty<EitherColor>> myCurrentStatusBarColors;
  }
}
