// Stand-in for DevExpress XtraEditors.Controls enumerations (the product is not to be had here).
namespace DevExpress.XtraEditors.Controls
{
  public enum BorderStyles
  {
    Default,
    NoBorder,
    Simple,
    Flat,
    HotFlat,
    UltraFlat,
    Style3D,
    Office2003
  }

  public enum TextEditStyles
  {
    Standard,
    HideTextEditor
  }

  public enum CheckStyles
  {
    Standard,
    Radio
  }
}
