using System.Windows.Forms;

namespace JetBrains.CommonControls.Browser
{
  /// <summary>
  /// The control that shows HTML content; its document and elements are reached through the
  /// browser control it is (see HtmlElementEx).
  /// </summary>
  public class HtmlViewControl : WebBrowser
  {
  }
}
