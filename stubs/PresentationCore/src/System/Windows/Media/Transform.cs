// Stand-in for WPF's System.Windows.Media.Transform (PresentationCore) on Mono, which has no WPF:
// only the type, so that 004's animated icon id (RotatedIconId), whose static field has it, loads, and with it
// the presentable item renderer that names that id, which paints the WinForms tree views' and lists' items.
namespace System.Windows.Media
{
  /// <summary>
  /// A 2-D transformation of an element; nothing under Mono makes one.
  /// </summary>
  public abstract class Transform
  {
  }
}
