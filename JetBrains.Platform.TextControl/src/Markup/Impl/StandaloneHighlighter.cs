/*
 * A highlighter with no position of its own: validity, range and document are read from the range
 * marker given at construction, each time they are asked for. Its two constructors forward to
 * HighlighterBase's direct-attributes and registry-lookup paths.
 */
using System;
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
    internal sealed class StandaloneHighlighter : HighlighterBase
    {
        private readonly IRangeMarker myRangeMarker;

        public StandaloneHighlighter(
            IRangeMarker rangeMarker, AreaType areaType, Key key, int layer,
            HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, 
            IHighlighterTooltipProvider tooltip)
            : base(areaType, key, layer, attributes, errorStripeAttributes, tooltip)
        {
            myRangeMarker = rangeMarker;
        }

        public StandaloneHighlighter(
            IRangeMarker rangeMarker, AreaType areaType, Key key, int layer,
            string attributeId, ErrorStripeAttributes errorStripeAttributes, 
            IHighlighterTooltipProvider tooltip, IHighlightingAttributeRegistry registry)
            : base(areaType, key, layer, attributeId, errorStripeAttributes, tooltip, registry)
        {
            myRangeMarker = rangeMarker;
        }

        /// <summary>
        /// The highlighter reports invalid exactly when its marker does.
        /// </summary>
        public override bool IsValid
        {
            get { return myRangeMarker.IsValid; }
        }

        public override TextRange Range
        {
            get { return myRangeMarker.Range; }
        }

        public override IDocument Document
        {
            get { return myRangeMarker.Document; }
        }

        public IRangeMarker RangeMarker
        {
            get { return myRangeMarker; }
        }
    }
}
