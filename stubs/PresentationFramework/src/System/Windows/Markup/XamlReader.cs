// Stand-in for WPF's System.Windows.Markup.XamlReader (PresentationFramework) on Mono, which has no WPF:
// the one member 008's settings serialization calls, handed on to System.Xaml.
namespace System.Windows.Markup
{
  /// <summary>
  /// Reads XAML text into the object it describes.
  /// </summary>
  public static class XamlReader
  {
    public static object Parse(string xamlText)
    {
      return System.Xaml.XamlServices.Parse(xamlText);
    }
  }
}
