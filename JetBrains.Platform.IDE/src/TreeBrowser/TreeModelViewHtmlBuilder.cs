/*
 * A visitor that renders a tree model view as HTML into the given container. Model nodes become
 * ul, view nodes become li, styled strings become span and icons become empty i elements. Each new
 * text style or icon gets a short CSS class name when first seen. After the walk, VisitTreeModel
 * writes one style element holding fixed rules, one rule per style and one rule per icon, with the
 * icon inlined as a base64 PNG. myHead is the current insertion point: each element-creating visit
 * moves it down to the new element and back to the parent afterward, so these steps must stay
 * paired.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.Util.Interop;
using JetBrains.Extension;
using JetBrains.UI.Avalon;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.UI.TreeView;
using JetBrains.Util;

namespace JetBrains.IDE.TreeBrowser
{
  internal class TreeModelViewHtmlBuilder : TreeModelViewVisitor
  {
    private readonly XContainer myDocument;
    /// <summary>
    /// Starts at the document itself; VisitTreeModel moves it to the body element.
    /// </summary>
    private XContainer myHead;
    /// <summary>
    /// Maps each distinct non-default TextStyle to its class name, such as "t0". Equal styles share
    /// one rule.
    /// </summary>
    private readonly IDictionary<TextStyle, string> myTextStyles = new Dictionary<TextStyle, string>();
    /// <summary>
    /// Maps each distinct icon to its class name, such as "i0", so every icon is encoded only once.
    /// </summary>
    private readonly IDictionary<IconId, string> myImages = new Dictionary<IconId, string>();
    private readonly IThemedIconManager myThemedIconManager;

    public TreeModelViewHtmlBuilder(TreeModelView modelView, XContainer document, IThemedIconManager themedIconManager)
      : base(modelView)
    {
      myDocument = document;
      myHead = myDocument;
      myThemedIconManager = themedIconManager;
    }

    public override void VisitTreeModel(TreeModels.TreeModel modelNode, IProgressIndicator progress)
    {
      // Clearing both maps restarts class numbering at 0 when the same builder renders again.
      myTextStyles.Clear();
      myImages.Clear();
      var root = new XElement("body");
      var html = new XElement("html", root);
      myDocument.Add(html);
      myHead = root;
      base.VisitTreeModel(modelNode, progress);

      // Now fixate some css styles
      var style = new XElement("style", new XAttribute("type", "text/css"), "html,body,ul{color:#000;background-color:#fff;margin:0;padding:0}ul{list-style-type:none;}ul ul{padding-left:16px}");
      // The style element goes first inside html. Its rules are added below, after the walk,
      // because only then are all classes known.
      html.AddFirst(style);

      var builder = new StringBuilder();
      foreach (var it in myTextStyles)
      {
        // The builder is reused: it is reset for each rule and each rule is added as its own text
        // node.
        builder.Length = 0;
        builder.Append('.').Append(it.Value).Append("{");
        var style1 = it.Key;
        ProcessColor(builder, "color", style1.ForegroundColor, TextStyle.DefaultForegroundColor);
        ProcessColor(builder, "background-color", style1.BackgroundColor, TextStyle.DefaultBackgroundColor);
        if ((style1.FontStyle & FontStyle.Bold) > 0)
        {
          builder.Append("font-weight:bold;");
        }
        if ((style1.FontStyle & FontStyle.Italic) > 0)
        {
          builder.Append("font-style:italic;");
        }
        if ((style1.FontStyle & FontStyle.Strikeout) > 0)
        {
          builder.Append("text-decoration:line-through;");
        }
        if ((style1.FontStyle & FontStyle.Underline) > 0)
        {
          builder.Append("text-decoration:underline;");
        }
        builder.Append("}");
        style.Add(builder.ToString());
      }
      using (var stream = new MemoryStream())
      {
        foreach (var it in myImages)
        {
          builder.Length = 0;
          builder.Append('.').Append(it.Value).Append("{display:inline-block;vertical-align:text-bottom;margin-right:2px;");
          // Each icon is rasterized at 96 dpi to 16 by 16, PNG-encoded into the shared stream and
          // inlined as a data URI.
          var image = myThemedIconManager.Icons[it.Key].CurrentImageSource;
          var bitmap = image.Rasterize(DpiResolution.DeviceIndependent96Dpi, new System.Windows.Size(16, 16));
          // Clearing the stream first keeps the previous icon's bytes out of this icon's PNG.
          stream.EraseAndRewind();
          new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } }.Save(stream);
          stream.Rewind();
          builder.AppendFormat("background:url('data:image/png;base64,{0}') no-repeat;", Convert.ToBase64String(stream.ToArray()));
          // Width and height come from the rasterized bitmap, while background-size uses the
          // source image's own size.
          builder.AppendFormat("width:{0}px;", bitmap.Width);
          builder.AppendFormat("height:{0}px;", bitmap.Height);
          builder.AppendFormat("background-size: {0}px {1}px;", image.Width, image.Height);
          builder.Append("}");
          style.Add(builder.ToString());
        }
      }

      myHead = myHead.Parent;
    }

    public override void VisitTreeModelNode([NotNull] TreeModels.TreeModelNode modelNode, [NotNull] IProgressIndicator progress)
    {
      var element = new XElement("ul");
      myHead.Add(element);
      myHead = element;
      base.VisitTreeModelNode(modelNode, progress);
      myHead = myHead.Parent;
    }
    
    public override void VisitTreeModelViewNode([NotNull] TreeModelViewNode modelViewNode, [NotNull] IProgressIndicator progress)
    {
      var element = new XElement("li");
      myHead.Add(element);
      myHead = element;
      base.VisitTreeModelViewNode(modelViewNode, progress);
      myHead = myHead.Parent;
    }

    public override void VisitRichString([NotNull] RichString richString, [NotNull] IProgressIndicator progress)
    {
      // Hidden text produces nothing at all, not even an empty span.
      if (richString.Style == TextStyle.Hidden)
      {
        return;
      }

      var element = new XElement("span");
      // Default-styled text gets a bare span, which inherits the fixed black-on-white rule. For
      // other styles, the name comes from the current count: the first style seen gets "t0", a
      // different one "t1", and a repeat of the first reuses "t0".
      if (richString.Style != TextStyle.Default)
      {
        var cssClass = myTextStyles.GetOrCreateValue(richString.Style, () => "t" + myTextStyles.Count);
        element.Add(new XAttribute("class", cssClass));
      }
      element.Add(richString.Text);
      myHead.Add(element);
    }

    public override void VisitPresentableItemImage([NotNull] PresentableItemImage presentableItemImage, [NotNull] IProgressIndicator progress)
    {
      var cssClass = myImages.GetOrCreateValue(presentableItemImage.Icon, () => "i" + myImages.Count);
      // The empty string content makes LINQ to XML write a start and end tag, <i class="i0"></i>,
      // instead of a self-closing <i/>.
      var element = new XElement("i", new XAttribute("class", cssClass), "");
      if (!RichText.IsNullOrEmpty(presentableItemImage.ToolTipText))
      {
        // A tooltip attribute is added only when the tooltip text is not null or empty.
        element.Add(new XAttribute("tooltip", presentableItemImage.ToolTipText));
      }
      myHead.Add(element);
    }

    [NotNull]
    private static StringBuilder ProcessColor([NotNull] StringBuilder builder, [NotNull] string property, Color color, Color defaultColor)
    {
      // A color equal to the default or Color.Empty writes no declaration, so the fixed style
      // rules apply. Otherwise red (255,0,0) gives "color:#ff0000;" and Color.Transparent gives
      // "color:transparent;". The builder is returned for chaining.
      if (color == defaultColor || color == Color.Empty)
      {
        return builder;
      }
      builder.Append(property).Append(':');
      if (color == Color.Transparent)
      {
        builder.Append("transparent");
      }
      else
      {
        builder.AppendFormat("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
      }
      return builder.Append(';');
    }
  }
}
