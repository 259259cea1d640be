/*
 * Highlighter carrying a gutter mark for the glyph margin, with its text tracked by a range marker
 * on the document. CreateTag builds the VsGlyphTag once and caches it. Validity, document and
 * range are all read from that marker, so the highlighter becomes invalid exactly when the marker
 * does.
 */
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Markup.Impl;
using JetBrains.UI.Interop;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.Markup
{
  internal class VsGutterGlyphHighlighter : HighlighterBase
  {
    private readonly IGutterMark myGutterMark;
    private readonly IRangeMarker myRange;
    private VsGlyphTag myGlyphTag;

    public VsGutterGlyphHighlighter(IDocumentMarkup markup, TextRange range, AreaType areaType, Key key, int layer,
      string attributeID, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider highlighterTooltip,
      IGutterMark gutterMark, IHighlightingAttributeRegistry registry)
      : base(areaType, key, layer, attributeID, errorStripeAttributes, highlighterTooltip, registry)
    {
      myGutterMark = gutterMark;
      myRange = new DocumentRange(markup.Document, range).CreateRangeMarkerWithMappingToDocument();
    }

    public VsGlyphTag CreateTag()
    {
      // The tooltip delegate reads RichTextToolTip when it is called, not when the tag is built.
      return myGlyphTag ?? (myGlyphTag = new VsGlyphTag(() => RichTextToolTip, myGutterMark, this));
    }

    public override bool IsValid
    {
      get
      {
        return myRange.IsValid;
      }
    }

    public override IDocument Document
    {
      get
      {
        return myRange.Document;
      }
    }

    public override TextRange Range
    {
      get
      {
        return myRange.Range;
      }
    }
  }
}
