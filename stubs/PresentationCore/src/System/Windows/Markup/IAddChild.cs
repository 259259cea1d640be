// Stand-in for WPF's System.Windows.Markup.IAddChild (PresentationCore) on Mono, which has no WPF:
// the members 027's DataFlow.ListEvents implements.
namespace System.Windows.Markup
{
  /// <summary>
  /// An object that takes child objects and text, as XAML adds them.
  /// </summary>
  public interface IAddChild
  {
    void AddChild(object value);
    void AddText(string text);
  }
}
