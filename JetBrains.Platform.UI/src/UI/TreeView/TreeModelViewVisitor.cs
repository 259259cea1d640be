/*
 * Walks a TreeModelView's model depth-first. For each model node it visits the view node, then
 * each cell of that node, then the cell's content by its type, down through rich text blocks and
 * rich text to rich strings and images. Each level starts the progress indicator with its count of
 * child steps and hands each child a sub-progress. Every level that starts the indicator also
 * stops it in a finally block, even when a visit throws. Subclasses override the Visit methods,
 * including the empty hooks for images and rich strings, and start the walk with Process.
 */
using DevExpress.XtraTreeList.Columns;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.TreeModels;
using JetBrains.UI.Controls.TreeView;
using JetBrains.UI.RichText;
using JetBrains.Util;
using System.Collections.Generic;

namespace JetBrains.UI.TreeView
{
  /// <summary>
  /// Implements a visitor that visits TreeModelView, TreeModelViewNode, and other
  /// UI-related model view entities.
  /// </summary>
  public abstract class TreeModelViewVisitor : ITreeModelViewVisitor
  {
    private readonly TreeModelView myModelView;

    protected TreeModelViewVisitor(TreeModelView modelView)
    {
      myModelView = modelView;
    }

    /// <summary>
    /// The progress gets one unit per root.
    /// </summary>
    public virtual void VisitTreeModel(TreeModel modelNode, IProgressIndicator progress)
    {
      try
      {
        IList<TreeModelNode> rootNodes = modelNode.Roots;

        progress.Start(rootNodes.Count);
        foreach (TreeModelNode rootNode in rootNodes)
        {
          VisitTreeModelNode(rootNode, progress.CreateSubProgress());
        }
      }
      finally
      {
        progress.Stop();
      }
    }

    public virtual void VisitTreeModelNode(TreeModelNode modelNode, IProgressIndicator progress)
    {
      // Interruption is checked before any work on each model node.
      progress.CheckForInterrupt();
      try
      {
        IList<TreeModelNode> modelChildren = modelNode.Children;

        // One unit for the node's own view node plus one per child; e.g. a node with 3 children
        // starts with 4.
        progress.Start(modelChildren.Count + 1);
        // The view node comes from EnsureModelToView, and the node is visited before its children,
        // making the walk pre-order.
        VisitTreeModelViewNode(myModelView.EnsureModelToView(modelNode), progress.CreateSubProgress());
        foreach (TreeModelNode modelChild in modelChildren)
        {
          VisitTreeModelNode(modelChild, progress.CreateSubProgress());
        }
      }
      finally
      {
        progress.Stop();
      }
    }

    public void Process(IProgressIndicator progress)
    {
      VisitTreeModelView(myModelView, progress);
    }

    /// <summary>
    /// Visits only the cells of the given view nodes, without recursing into their children.
    /// </summary>
    public void Process(ICollection<TreeModelViewNode> modelViewNodes, IProgressIndicator progress)
    {
      try
      {
        progress.Start(modelViewNodes.Count);
        foreach (TreeModelViewNode viewNode in modelViewNodes)
        {
          VisitTreeModelViewNode(viewNode, progress.CreateSubProgress());
        }
      }
      finally
      {
        progress.Stop();
      }
    }

    public void VisitTreeModelView(TreeModelView modelView, IProgressIndicator progress)
    {
      VisitTreeModel(modelView.Model, progress);
    }

    /// <summary>
    /// Cells only; children are reached through VisitTreeModelNode, not from here.
    /// </summary>
    public virtual void VisitTreeModelViewNode(TreeModelViewNode modelViewNode, IProgressIndicator progress)
    {
      try
      {
        TreeListColumnCollection columns = modelViewNode.TreeModelView.Columns;

        progress.Start(columns.Count);
        foreach (TreeModelViewColumn modelViewColumn in columns)
        {
          VisitTreeModelViewNodeCell(modelViewNode, modelViewColumn, progress.CreateSubProgress());
        }
      }
      finally
      {
        progress.Stop();
      }
    }

    /// <summary>
    /// Values of other types, and null, are ignored; this method does not start or stop the
    /// progress it receives.
    /// </summary>
    public virtual void VisitTreeModelViewNodeCell(TreeModelViewNode modelViewNode, TreeModelViewColumn modelViewColumn, IProgressIndicator progress)
    {
      object cellValue = modelViewNode.GetCellValue(modelViewColumn);
      if (cellValue is RichText.RichText)
      {
        VisitRichText((RichText.RichText) cellValue, progress);
      }
      else if (cellValue is RichTextBlock)
      {
        VisitRichTextBlock((RichTextBlock) cellValue, progress);
      }
      else if (cellValue is IPresentableItem)
      {
        VisitPresentableItem((IPresentableItem) cellValue, progress);
      }
      else if (cellValue is PresentableItemBlock)
      {
        VisitPresentableItemBlock((PresentableItemBlock) cellValue, progress);
      }
    }

    public virtual void VisitPresentableItemBlock(PresentableItemBlock presentableItemBlock, IProgressIndicator progress)
    {
      try
      {
        PresentableItemImageCollection images = presentableItemBlock.Images;

        // Images first, then the block's rich text block, hence images.Count + 1 units.
        progress.Start(images.Count + 1);
        foreach (PresentableItemImage image in images)
        {
          VisitPresentableItemImage(image, progress.CreateSubProgress());
        }
        VisitRichTextBlock(presentableItemBlock.RichText, progress.CreateSubProgress());
      }
      finally
      {
        progress.Stop();
      }
    }

    public virtual void VisitPresentableItem(IPresentableItem presentableItem, IProgressIndicator progress)
    {
      try
      {
        PresentableItemImageCollection images = presentableItem.Images;

        progress.Start(images.Count + 1);
        foreach (PresentableItemImage image in images)
        {
          VisitPresentableItemImage(image, progress.CreateSubProgress());
        }
        // The item's text goes through VisitRichText, whereas the block's text goes through
        // VisitRichTextBlock.
        VisitRichText(presentableItem.RichText, progress.CreateSubProgress());
      }
      finally
      {
        progress.Stop();
      }
    }

    /// <summary>
    /// Empty hook for subclasses; the progress is neither started nor stopped.
    /// </summary>
    public virtual void VisitPresentableItemImage(PresentableItemImage presentableItemImage, IProgressIndicator progress)
    {
    }

    public virtual void VisitRichTextBlock(RichTextBlock richTextBlock, IProgressIndicator progress)
    {
      try
      {
        IList<RichText.RichText> lines = richTextBlock.Lines;

        // One unit per line, each line visited as rich text.
        progress.Start(lines.Count);
        foreach (RichText.RichText richText in lines)
        {
          VisitRichText(richText, progress.CreateSubProgress());
        }
      }
      finally
      {
        progress.Stop();
      }
    }

    public virtual void VisitRichText(RichText.RichText richText, IProgressIndicator progress)
    {
      try
      {
        // Formatted parts are visited in order, one unit each.
        IList<RichString> parts = richText.GetFormattedParts();

        progress.Start(parts.Count);
        foreach (RichString richString in parts)
        {
          VisitRichString(richString, progress.CreateSubProgress());
        }
      }
      finally
      {
        progress.Stop();
      }
    }

    /// <summary>
    /// Empty leaf hook for subclasses; the progress is neither started nor stopped.
    /// </summary>
    public virtual void VisitRichString(RichString richString, IProgressIndicator progress)
    {
    }
  }
}
