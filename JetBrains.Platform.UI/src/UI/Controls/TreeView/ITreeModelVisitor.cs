/*
 * Defines a visitor with one Visit method per element kind, from a tree model and its nodes down
 * to presentable items, images, rich text blocks and rich strings. Each method receives an
 * IProgressIndicator for the walk.
 */
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.TreeModels;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Controls.TreeView
{
  public interface ITreeModelVisitor
  {
    void VisitTreeModel(TreeModel modelNode, IProgressIndicator progress);
    void VisitTreeModelNode(TreeModelNode modelNode, IProgressIndicator progress);
    void VisitPresentableItemBlock(PresentableItemBlock presentableItemBlock, IProgressIndicator progress);
    void VisitPresentableItem(IPresentableItem presentableItem, IProgressIndicator progress);
    void VisitPresentableItemImage(PresentableItemImage presentableItemImage, IProgressIndicator progress);
    void VisitRichTextBlock(RichTextBlock richTextBlock, IProgressIndicator progress);
    /// <summary>
    /// Qualified because, inside this namespace, the bare name RichText resolves to the
    /// JetBrains.UI.RichText namespace rather than the type.
    /// </summary>
    void VisitRichText(RichText.RichText richText, IProgressIndicator progress);
    void VisitRichString(RichString richString, IProgressIndicator progress);
  }
}
