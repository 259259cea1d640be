// Stand-in for WPF's System.Windows.Markup.XamlWriter (PresentationFramework) on Mono, which has no WPF:
// the one member 008's settings serialization calls, handed on to System.Xaml.
namespace System.Windows.Markup
{
  /// <summary>
  /// Writes an object as XAML text.
  /// </summary>
  public static class XamlWriter
  {
    public static string Save(object obj)
    {
      return System.Xaml.XamlServices.Save(obj);
    }
  }
}
