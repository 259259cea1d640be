/*
 * Marks a document range with a highlighter that is drawn as editor adornments rather than text
 * classification. Its range is held by a range marker, so the Document, Range and IsValid values
 * all follow that marker as the document is edited. CreateTag lazily builds one VsTextAdornmentTag
 * carrying the attribute id, attributes and layer.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Markup.Impl;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsUiElementHighlighter : HighlighterBase
  {
    readonly IRangeMarker myRange;
    readonly HighlighterAttributes myAttributes;
    VsTextAdornmentTag myTag;

    public VsUiElementHighlighter(IDocumentMarkup markup, TextRange range, AreaType areaType, Key key, int layer,
      HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
      : base(areaType, key, layer, attributes, errorStripeAttributes, tooltip)
    {
      // Maps the range to the document; once the marker becomes invalid, so does this highlighter.
      myRange = new DocumentRange(markup.Document, range).CreateRangeMarkerWithMappingToDocument();
      myAttributes = attributes;
    }

    public VsUiElementHighlighter(IDocumentMarkup markup, TextRange range, AreaType areaType, Key key, int layer,
                                  string attributeID, ErrorStripeAttributes errorStripeAttributes,
                                  IHighlighterTooltipProvider highlighterTooltip,
                                  HighlighterAttributes attributes,
                                  IHighlightingAttributeRegistry registry)
      : base(areaType, key, layer, attributeID, errorStripeAttributes, highlighterTooltip, registry)
    {
      myRange = new DocumentRange(markup.Document, range).CreateRangeMarkerWithMappingToDocument();
      myAttributes = attributes;
    }

    public VsTextAdornmentTag CreateTag()
    {
      // Built once and cached, so the layer becomes the z-index at the first call. The tooltip
      // delegate reads RichTextToolTip anew each time it runs.
      return myTag ?? (myTag = new VsTextAdornmentTag(AttributeId, myAttributes, () => RichTextToolTip) {ZIndex = Layer});
    }

    public override bool IsValid
    {
      get { return myRange.IsValid; }
    }

    public override IDocument Document
    {
      get { return myRange.Document; }
    }

    public override TextRange Range
    {
      get { return myRange.Range; }
    }
  }
}
