/*
 * Supplies WinForms tool strip and menu painting colors from a ColorTheme by overriding
 * ProfessionalColorTable, the table that ToolStripProfessionalRenderer reads when it paints. Each
 * overridden property forwards to the theme held in one readonly field. Plain slots look up a
 * single theme key with GetGDIColor. Middle and highlight slots ask GetGDIColorBlended for a 0.5
 * blend of a begin key and an end key. Nothing is cached here, so every read goes back to the
 * theme object. Several renderer slots share one theme key, which keeps toolbars, their panels and
 * their containers in matching colors.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.UI.Components.Theming;

namespace JetBrains.CommonControls
{
  public class ThemedColorTable : ProfessionalColorTable
  {
    /// <summary>
    /// The only state in the class: every color property reads through this theme, and the
    /// reference is fixed once the constructor has run.
    /// </summary>
    private readonly ColorTheme myColorTheme;

    /// <summary>
    /// Stores the theme as given and does no lookups, so no theme color is read until the renderer
    /// asks for one.
    /// </summary>
    public ThemedColorTable(ColorTheme colorTheme)
    {
      myColorTheme = colorTheme;
    }

    /// <summary>
    /// The toolbar background maps straight onto the theme's begin, middle and end keys, with no
    /// blending.
    /// </summary>
    public override Color ToolStripGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientBegin); }
    }

    public override Color ToolStripGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientEnd); }
    }

    public override Color ToolStripGradientMiddle
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle); }
    }

    /// <summary>
    /// The panel, content panel and rafting container gradients reuse the toolbar begin and end
    /// keys, so the areas around a toolbar paint in the same gradient as the toolbar itself.
    /// </summary>
    public override Color ToolStripPanelGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientBegin); }
    }

    public override Color ToolStripPanelGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientEnd); }
    }

    public override Color ToolStripContentPanelGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientBegin); }
    }

    public override Color ToolStripContentPanelGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientEnd); }
    }

    /// <summary>
    /// The border has no key of its own and reads the toolbar middle key, so it matches the centre
    /// of the toolbar gradient.
    /// </summary>
    public override Color ToolStripBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle); }
    }

    public override Color RaftingContainerGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientBegin); }
    }

    public override Color RaftingContainerGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientEnd); }
    }

    public override Color GripDark
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarSeparatorDark); }
    }

    public override Color GripLight
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarSeparatorDark); }
    }

    /// <summary>
    /// SeparatorDark and SeparatorLight each read their own separator key.
    /// </summary>
    public override Color SeparatorDark
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarSeparatorDark); }
    }

    public override Color SeparatorLight
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarSeparatorLight); }
    }

    /// <summary>
    /// For checked buttons, the begin and end stops come from the checked background keys, and the
    /// middle stop is derived from them instead of from a key of its own.
    /// </summary>
    public override Color ButtonCheckedGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemCheckedBackgroundGradientBegin); }
    }

    public override Color ButtonCheckedGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemCheckedBackgroundGradientEnd); }
    }

    /// <summary>
    /// The theme has no checked middle key, so this stop is GetGDIColorBlended over the checked
    /// begin and end keys with a weight of 0.5.
    /// </summary>
    public override Color ButtonCheckedGradientMiddle
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemCheckedBackgroundGradientBegin, ThemeColor.ToolbarItemCheckedBackgroundGradientEnd, 0.5); }
    }

    /// <summary>
    /// Returns the same hovered 0.5 blend as ButtonSelectedHighlight, so a checked button under the
    /// mouse fills like a hovered one.
    /// </summary>
    public override Color ButtonCheckedHighlight
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, 0.5); }
    }

    public override Color ButtonCheckedHighlightBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemCheckedBorder); }
    }

    /// <summary>
    /// One pressed border key serves both ButtonPressedBorder and ButtonPressedHighlightBorder.
    /// ButtonPressedGradientMiddle and ButtonPressedHighlight are the same 0.5 blend of the pressed
    /// begin and end keys.
    /// </summary>
    public override Color ButtonPressedBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemPressedBorder); }
    }

    public override Color ButtonPressedGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemPressedBackgroundGradientBegin); }
    }

    public override Color ButtonPressedGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemPressedBackgroundGradientEnd); }
    }

    public override Color ButtonPressedGradientMiddle
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemPressedBackgroundGradientBegin, ThemeColor.ToolbarItemPressedBackgroundGradientEnd, 0.5); }
    }

    public override Color ButtonPressedHighlight
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemPressedBackgroundGradientBegin, ThemeColor.ToolbarItemPressedBackgroundGradientEnd, 0.5); }
    }

    public override Color ButtonPressedHighlightBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemPressedBorder); }
    }

    public override Color ButtonSelectedBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemCheckedBorder); }
    }

    /// <summary>
    /// Selected buttons take their gradient stops and their highlight from the hovered keys, and
    /// the highlight is the hovered 0.5 blend.
    /// </summary>
    public override Color ButtonSelectedGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin); }
    }

    public override Color ButtonSelectedGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemHoveredBackgroundGradientEnd); }
    }

    public override Color ButtonSelectedGradientMiddle
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, 0.5); }
    }

    public override Color ButtonSelectedHighlight
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, 0.5); }
    }

    public override Color ButtonSelectedHighlightBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarItemHoveredBorder); }
    }

    /// <summary>
    /// CheckBackground matches the toolbar middle. The pressed and selected check backgrounds reuse
    /// the blends of the pressed and hovered buttons.
    /// </summary>
    public override Color CheckBackground
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle); }
    }

    public override Color CheckPressedBackground
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemPressedBackgroundGradientBegin, ThemeColor.ToolbarItemPressedBackgroundGradientEnd, 0.5); }
    }

    public override Color CheckSelectedBackground
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ToolbarItemHoveredBackgroundGradientBegin, ThemeColor.ToolbarItemHoveredBackgroundGradientEnd, 0.5); }
    }

    /// <summary>
    /// From here on, the menu slots read the context menu keys rather than the toolbar keys.
    /// </summary>
    public override Color MenuBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuBorder); }
    }

    public override Color MenuStripGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuBackgroundGradientBegin); }
    }

    public override Color MenuStripGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuBackgroundGradientBegin); }
    }

    public override Color MenuItemBorder
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBorder); }
    }

    /// <summary>
    /// Image margin stops map to the same three icon background keys whether the margin is revealed
    /// or not, so it looks the same in both states.
    /// </summary>
    public override Color ImageMarginGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientBegin); }
    }

    public override Color ImageMarginGradientMiddle
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientMiddle); }
    }

    public override Color ImageMarginGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientEnd); }
    }

    public override Color ImageMarginRevealedGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientBegin); }
    }

    public override Color ImageMarginRevealedGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientEnd); }
    }

    public override Color ImageMarginRevealedGradientMiddle
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuIconBackgroundGradientMiddle); }
    }

    /// <summary>
    /// MenuItemSelected is one solid color, a 0.5 blend of the two mouse-over middle keys. The
    /// MenuItemSelectedGradient pair below reads the outer mouse-over begin and end keys instead.
    /// </summary>
    public override Color MenuItemSelected
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle1, ThemeColor.ContextMenuItemMouseOverBackgroundGradientMiddle2, 0.5); }
    }

    public override Color MenuItemPressedGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientBegin); }
    }

    public override Color MenuItemPressedGradientMiddle
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientMiddle); }
    }

    public override Color MenuItemPressedGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuItemPressedBackgroundGradientBegin); }
    }

    public override Color MenuItemSelectedGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientBegin); }
    }

    public override Color MenuItemSelectedGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ContextMenuItemMouseOverBackgroundGradientEnd); }
    }

    /// <summary>
    /// The drop-down background is a single color, so the context menu background gradient is
    /// reduced to its 0.5 blend.
    /// </summary>
    public override Color ToolStripDropDownBackground
    {
      get { return myColorTheme.GetGDIColorBlended(ThemeColor.ContextMenuBackgroundGradientBegin, ThemeColor.ContextMenuBackgroundGradientEnd, 0.5); }
    }

    /// <summary>
    /// All three overflow button stops read the toolbar middle key, which gives the overflow button
    /// an even fill in that color.
    /// </summary>
    public override Color OverflowButtonGradientBegin
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle); }
    }

    public override Color OverflowButtonGradientEnd
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle); }
    }

    public override Color OverflowButtonGradientMiddle
    {
      get { return myColorTheme.GetGDIColor(ThemeColor.ToolbarBackgroundGradientMiddle); }
    }
  }
}
