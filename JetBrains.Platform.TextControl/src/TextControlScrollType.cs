namespace JetBrains.TextControl
{
  /// <summary>
  /// How a position is brought into view. The standalone control and the editor of the IDE each
  /// handle their own kinds.
  /// </summary>
  public enum TextControlScrollType
  {
    Smart,
    SmartDirectionalUp,
    SmartDirectionalDown,
    CenterInView,
    TopOfView,
    UpperHalf,
    LowerHalf,
    DontCare,
    MakeCaretVisible,
    MoveCaretToView,
    ScrollUp,
    ScrollDown,
    PageUp,
    PageDown,
    AlwaysVisible,
    SelectAllMakeCaretVisible,
    MostCenteredIfOutside,
    MostCenteredIfOutside_smart,
    FromTopIfOutside,
    FromTopIfOutside_smart,
    FromBottomIfOutside,
    FromBottomIfOutside_smart,
    ExactlyMatchingIfOutside,
    DontCareIfOutside,
  }
}
