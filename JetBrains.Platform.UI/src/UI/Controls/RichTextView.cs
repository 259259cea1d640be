using System.Windows.Data;
using JetBrains.UI.Avalon.Controls;

namespace JetBrains.UI.Controls
{
  /// <summary>
  /// The WPF view of a rich text data item (registered as the data template of RichText): a rich
  /// text presenter showing its data context.
  /// </summary>
  public class RichTextView : RichTextPresenter
  {
    public RichTextView()
    {
      SetBinding(RichTextProperty, new Binding());
    }
  }
}
