/*
 * Concrete markup that builds StandaloneHighlighter instances, each over a new range marker on the
 * document for the requested range. The attribute-id overload also hands over the attribute
 * registry given at construction, so the highlighter can resolve the id, while the other overload
 * passes attributes directly.
 */
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
  public class StandaloneMarkupModel : DocumentMarkupBase
  {
    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;

    public StandaloneMarkupModel(IDocument document, IShellLocks locks, IHighlightingAttributeRegistry highlightingAttributeRegistry)
      : base(document, locks)
    {
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
    }

    protected override IHighlighter CreateHighlighter(TextRange range, Key key, int layer, HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, AreaType areaType, IHighlighterTooltipProvider tooltip)
    {
      return new StandaloneHighlighter(Document.CreateRangeMarker(range), areaType, key, layer, attributes, errorStripeAttributes, tooltip);
    }

    protected override IHighlighter CreateHighlighter(TextRange range, int layer, Key key, AreaType areaType, string attributeId, ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
    {
      // The registry travels with the highlighter because only an id is given here.
      return new StandaloneHighlighter(Document.CreateRangeMarker(range), areaType, key, layer, attributeId, errorStripeAttributes, tooltip, myHighlightingAttributeRegistry);
    }
  }
}
