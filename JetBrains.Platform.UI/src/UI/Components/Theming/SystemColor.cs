/*
 * Names system colors by numeric index, with values that line up with the Win32 COLOR_* indices.
 * The numbers therefore carry meaning and must not be changed.
 */
namespace JetBrains.UI.Components.Theming
{
  public enum SystemColor
  {
    ScrollBar = 0,
    Desktop = 1,
    ActiveCaption = 2,
    InactiveCaption = 3,
    Menu = 4,
    Window = 5,
    WindowFrame = 6,
    MenuText = 7,
    WindowText = 8,
    ActiveCaptionText = 9,
    ActiveBorder = 10,
    InactiveBorder = 11,
    AppWorkspace = 12,
    Highlight = 13,
    HighlightText = 14,
    Control = 15,
    ControlDark = 16,
    GrayText = 17,
    ControlText = 18,
    InactiveCaptionText = 19,
    ControlLightLight = 20,
    ControlDarkDark = 21,
    ControlLight = 22,
    InfoText = 23,
    Info = 24,
    /// <summary>
    /// No member has the value 25, so the indices are not contiguous.
    /// </summary>
    HotTrack = 26,
    GradientActiveCaption = 27,
    GradientInactiveCaption = 28,
    MenuHighlight = 29,
    MenuBar = 30,
  }

}
