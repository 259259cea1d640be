/*
 * Writes a tree model view as indented plain text by overriding visitor callbacks. Each node is
 * prefixed with two spaces per depth level, its cells are joined by commas, and each view node
 * ends with a newline; rich text and presentable items contribute only their Text strings.
 */
using System.IO;
using JetBrains.Application.Progress;
using JetBrains.UI.RichText;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  internal class TreeModelViewTextBuilder : TreeModelViewVisitor
  {
    private readonly TextWriter myBuilder;
    /// <summary>
    /// Depth of the node being written; -1 means outside any node, so the first node visited is
    /// level 0 with no indentation.
    /// </summary>
    private int myLevel = -1;

    public TreeModelViewTextBuilder(TreeModelView modelView, TextWriter builder)
      : base(modelView)
    {
      myBuilder = builder;
    }

    public override void VisitTreeModel(TreeModels.TreeModel modelNode, IProgressIndicator progress)
    {
      // Resetting lets one builder be reused for several models without carrying indentation over.
      myLevel = -1;
      base.VisitTreeModel(modelNode, progress);
    }

    public override void VisitTreeModelNode(TreeModels.TreeModelNode modelNode, IProgressIndicator progress)
    {
      // Indentation is written before the base visit and the level restored after it, so nodes
      // visited within that call get two more spaces per level: level 2 gives four spaces.
      myLevel++;
      myBuilder.Write(new string(' ', myLevel*2));
      base.VisitTreeModelNode(modelNode, progress);
      myLevel--;
    }

    public override void VisitTreeModelViewNode(TreeModelViewNode modelViewNode, IProgressIndicator progress)
    {
      // The newline comes after the base visit so all cells of the node stay on one line.
      base.VisitTreeModelViewNode(modelViewNode, progress);
      myBuilder.WriteLine();
    }

    public override void VisitTreeModelViewNodeCell(TreeModelViewNode modelViewNode, TreeModelViewColumn modelViewColumn, IProgressIndicator progress)
    {
      // The cell with AbsoluteIndex 0 gets no separator, so three cells print as "a, b, c".
      if (modelViewColumn.AbsoluteIndex > 0)
        myBuilder.Write(", ");
      base.VisitTreeModelViewNodeCell(modelViewNode, modelViewColumn, progress);
    }

    public override void VisitPresentableItem(CommonControls.IPresentableItem presentableItem, IProgressIndicator progress)
    {
      // The base method is not called; only the item's rich text Text is written.
      myBuilder.Write(presentableItem.RichText.Text);
    }

    public override void VisitRichTextBlock(RichTextBlock richTextBlock, IProgressIndicator progress)
    {
      myBuilder.Write(richTextBlock.Text);
    }

    public override void VisitRichText(RichText richText, IProgressIndicator progress)
    {
      myBuilder.Write(richText.Text);
    }
  }
}
