/*
 * Describes what a tree cell draws for a node, namely its images and rich text, plus the text size
 * measured with the given Graphics and render parameters.
 */
using System.Drawing;
using JetBrains.CommonControls;
using JetBrains.UI.RichText;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public interface ITreeCellPresentation
  {
    DevExpressTreeNode Node { get; }
    PresentableItemImageCollection Images { get; }
    RichText.RichText RichText { get; }
    Size GetRichTextSize(Graphics graphics, RenderParams renderparams);
  }
}
