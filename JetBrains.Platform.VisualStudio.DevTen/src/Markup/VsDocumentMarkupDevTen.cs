/*
 * Supplies the markup for Visual Studio documents. It turns highlight requests into Visual Studio
 * highlighter objects, choosing the kind from the effect type registered for an attribute id.
 * VsDocumentMarkupTagger reads those highlighters back through GetHighlightersForTagger. IsInSync
 * compares the Visual Studio buffer's size with the document length. MakeReadonly returns a
 * bracket that adds a read-only region to the editor buffer and removes that region again when the
 * bracket is disposed.
 */
namespace JetBrains.VsIntegration.DevTen.Markup
{
    using System.Collections.Generic;

    using JetBrains.Application;
    using JetBrains.DataFlow;
    using JetBrains.DocumentModel;
    using JetBrains.TextControl.Data;
    using JetBrains.TextControl.Markup;
    using JetBrains.TextControl.Markup.Impl;
    using JetBrains.Util;
    using JetBrains.Util.Lazy;
    using JetBrains.VsIntegration.DocumentModel.Whidbey;
    using JetBrains.VsIntegration.Markup;

    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Text;

    using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;

    /// <summary>
    /// Every highlighter created here gets this markup as its owner, so the tagger can filter the
    /// markup's highlighters by their concrete type.
    /// </summary>
    internal class VsDocumentMarkupDevTen : DocumentMarkupBase, IVsDocumentMarkup
    {
        /// <summary>
        /// Its Value is read only inside MakeReadonly, so the adapter service is needed only when a
        /// read-only region is requested.
        /// </summary>
        private readonly Lazy<IVsEditorAdaptersFactoryService> myVsEditorAdaptersFactoryService;
        private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
        private readonly IShellLocks myShellLocks;
        private readonly IProductNameAndVersion myProductNameAndVersion;

        public VsDocumentMarkupDevTen(VsDocumentWhidbey document, Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService, IHighlightingAttributeRegistry highlightingAttributeRegistry, IShellLocks locks, IProductNameAndVersion productNameAndVersion)
            : base(document, locks)
        {
            myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;
            myHighlightingAttributeRegistry = highlightingAttributeRegistry;
            myShellLocks = locks;
            myProductNameAndVersion = productNameAndVersion;
        }

        /// <summary>
        /// Public entry for VsDocumentMarkupTagger, which calls it once per requested snapshot span
        /// and then filters the result by highlighter type.
        /// </summary>
        public IEnumerable<IHighlighter> GetHighlightersForTagger(TextRange textRange)
        {
            return GetHighlightersOver(textRange);
        }

        /// <summary>
        /// When the attributes are given directly, the result is always a VsUiElementHighlighter,
        /// so the tagger reports it through the adornment tags.
        /// </summary>
        protected override IHighlighter CreateHighlighter(TextRange range, Key key, int layer, HighlighterAttributes attributes, ErrorStripeAttributes errorStripeAttributes, AreaType areaType, IHighlighterTooltipProvider tooltip)
        {
            // building visual studio highlighter
            return new VsUiElementHighlighter(
                this, range, areaType, key, layer, attributes, errorStripeAttributes, tooltip);
        }

        /// <summary>
        /// The registered effect type picks the highlighter kind, and each kind maps to one tag
        /// stream. RawForeground becomes a classification highlighter, GutterMark becomes a glyph
        /// highlighter carrying the gutter mark registered for the same id, and any other effect
        /// becomes a UI element highlighter.
        /// </summary>
        protected override IHighlighter CreateHighlighter(TextRange range, int layer, Key key, AreaType areaType, string attributeId, 
            ErrorStripeAttributes errorStripeAttributes, IHighlighterTooltipProvider tooltip)
        {
            HighlighterAttributes attributes = myHighlightingAttributeRegistry.GetAttributes(attributeId);
            switch (attributes.Effect.Type)
            {
                case EffectType.RawForeground:
                    return new VsClassificationHighlighter(this, range, areaType, key, layer, attributeId, errorStripeAttributes, tooltip, myHighlightingAttributeRegistry, myProductNameAndVersion, myShellLocks);

                case EffectType.GutterMark:
                    IGutterMark gutterMark = myHighlightingAttributeRegistry.GetGutterMark(attributeId);
                    return new VsGutterGlyphHighlighter(this, range, areaType, key, layer, attributeId, errorStripeAttributes, tooltip, gutterMark, myHighlightingAttributeRegistry);

                default:
                    return new VsUiElementHighlighter(this, range, areaType, key, layer, attributeId, errorStripeAttributes, tooltip, attributes, myHighlightingAttributeRegistry);
            }
        }

        protected override bool IsInSync()
        {
            IVsTextBuffer vsTextBuffer = ((VsDocumentWhidbey)myDocument).TryGetVsTextStream();
            // A missing buffer counts as out of sync, as does any size mismatch; for example, a
            // buffer of 120 against a document of 118 returns false.
            return vsTextBuffer.IsNotNull && vsTextBuffer.GetSize() == myDocument.GetTextLength();
        }

        public System.IDisposable MakeReadonly(TextRange range)
        {
            // Shared by both lambdas: the first stores the created region and the second removes
            // that same region, so removal relies on the first lambda having run.
            IReadOnlyRegion region = null;
            var buffer = myVsEditorAdaptersFactoryService.Value.GetDocumentBuffer(((VsDocumentWhidbey)Document).TryGetVsTextStream().Raw);
            // Without an editor buffer behind the adapter, no region is made and the returned
            // disposable does nothing.
            if (buffer == null)
                return Disposable.Empty;

            return Disposable.CreateBracket(
                () =>
                    {
                        using (IReadOnlyRegionEdit edit = buffer.CreateReadOnlyRegionEdit())
                        {
                            // The text range becomes a start-and-length Span; for example, range
                            // 10..25 becomes Span(10, 15).
                            region = edit.CreateReadOnlyRegion(new Span(range.StartOffset, range.Length));
                            // The region takes effect on the buffer only when the edit is applied;
                            // the removal edit below is applied the same way.
                            edit.Apply();
                        }
                    },
                () =>
                    {
                        using (var edit = buffer.CreateReadOnlyRegionEdit())
                        {
                            edit.RemoveReadOnlyRegion(region);
                            edit.Apply();
                        }
                    });
        }
    }
}
