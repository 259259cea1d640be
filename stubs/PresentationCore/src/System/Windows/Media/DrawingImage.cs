// Stand-in for WPF's System.Windows.Media.DrawingImage (PresentationCore) on Mono, which has no WPF:
// only the type, so that 004's IconPlaceholder, whose static field has it, loads (its GDI+ placeholder needs no WPF).
namespace System.Windows.Media
{
  /// <summary>
  /// An image made of a drawing; nothing under Mono makes one.
  /// </summary>
  public sealed class DrawingImage : ImageSource
  {
  }
}
