/*
 * A visitor that writes the tree model view as XML into an XDocument: a model root element, nested
 * node elements, and one attribute per column cell holding that cell's text. myAttr holds the
 * attribute of the most recently visited cell. Text from presentable items and rich text is
 * appended to that attribute, or added as a text node under the current element when no cell has
 * been visited since the model started.
 */
using System.Xml.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.UI.RichText;
using JetBrains.UI.TreeView;

namespace JetBrains.IDE.TreeBrowser
{
  internal class TreeModelViewXmlBuilder : TreeModelViewVisitor
  {
    private readonly XDocument myDocument;
    private XContainer myHead;
    private XAttribute myAttr;

    public TreeModelViewXmlBuilder(TreeModelView modelView, XDocument document)
      : base(modelView)
    {
      myDocument = document;
      myHead = myDocument;
      myAttr = null;
    }

    public override void VisitTreeModel(TreeModels.TreeModel modelNode, IProgressIndicator progress)
    {
      myHead = new XElement("model");
      // Resetting myAttr makes text that arrives before the first cell become element text.
      myAttr = null;
      myDocument.Add(myHead);
      base.VisitTreeModel(modelNode, progress);
      // Moves myHead from the model element back to the document.
      myHead = myHead.Parent;
    }

    public override void VisitTreeModelNode(TreeModels.TreeModelNode modelNode, IProgressIndicator progress)
    {
      var element = new XElement("node");
      myHead.Add(element);
      myHead = element;
      base.VisitTreeModelNode(modelNode, progress);
      myHead = myHead.Parent;
    }

    public override void VisitTreeModelViewNodeCell(TreeModelViewNode modelViewNode, TreeModelViewColumn modelViewColumn, IProgressIndicator progress)
    {
      var hasCaption = !string.IsNullOrEmpty(modelViewColumn.Caption);
      // The attribute is named after the column caption, or "column" plus the absolute index when
      // the caption is empty: index 2 gives "column2". XElement rejects a second attribute with
      // the same name, and XAttribute rejects names that are not valid XML, so captions must be
      // distinct and valid XML names.
      myAttr = new XAttribute(hasCaption ? modelViewColumn.Caption : "column" + modelViewColumn.AbsoluteIndex, "");
      myHead.Add(myAttr);
      base.VisitTreeModelViewNodeCell(modelViewNode, modelViewColumn, progress);
    }

    public override void VisitPresentableItem([NotNull] IPresentableItem presentableItem, [NotNull] IProgressIndicator progress)
    {
      AddText(presentableItem.RichText.Text);
    }

    public override void VisitRichTextBlock([NotNull] RichTextBlock richTextBlock, [NotNull] IProgressIndicator progress)
    {
      AddText(richTextBlock.Text);
    }

    public override void VisitRichText([NotNull] RichText richText, [NotNull] IProgressIndicator progress)
    {
      AddText(richText.Text);
    }

    private void AddText(string text)
    {
      if (myAttr != null)
      {
        // Several text pieces in one cell are joined with no separator between them.
        myAttr.Value += text;
      }
      else
      {
        myHead.Add(new XText(text));
      }
    }
  }
}
