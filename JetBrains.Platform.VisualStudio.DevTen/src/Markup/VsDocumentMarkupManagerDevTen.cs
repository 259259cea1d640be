/*
 * A shell component that creates a markup model for each document. For VsDocumentWhidbey documents
 * it builds a VsDocumentMarkupDevTen with the shared services it holds, and for any other document
 * it falls back to the base implementation.
 */
namespace JetBrains.VsIntegration.DevTen.Markup
{
    using JetBrains.Application;
    using JetBrains.DocumentModel;
    using JetBrains.TextControl.Markup;
    using JetBrains.TextControl.Markup.Impl;
    using JetBrains.Util.Lazy;
    using JetBrains.VsIntegration.DocumentModel.Whidbey;

    using Microsoft.VisualStudio.Editor;

    [ShellComponent]
    internal class VsDocumentMarkupManagerDevTen : DocumentMarkupManagerBase
    {
        /// <summary>
        /// These four services are held only so they can be passed into each VsDocumentMarkupDevTen
        /// this manager creates.
        /// </summary>
        private readonly Lazy<IVsEditorAdaptersFactoryService> myVsEditorAdaptersFactoryService;
        private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;
        private readonly IShellLocks myLocks;
        private readonly IProductNameAndVersion myProductNameAndVersion;

        public VsDocumentMarkupManagerDevTen(Lazy<IVsEditorAdaptersFactoryService> vsEditorAdaptersFactoryService, IHighlightingAttributeRegistry highlightingAttributeRegistry, IShellLocks locks, IProductNameAndVersion productNameAndVersion)
            : base(locks, highlightingAttributeRegistry)
        {
            myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;
            myHighlightingAttributeRegistry = highlightingAttributeRegistry;
            myLocks = locks;
            myProductNameAndVersion = productNameAndVersion;
        }

        protected override IDocumentMarkup CreateMarkupModel(IDocument document)
        {
            // VsDocumentMarkupTagger casts the markup it receives to VsDocumentMarkupDevTen, and
            // this branch is where that type is produced for Visual Studio documents.
            if (document is VsDocumentWhidbey)
            {
                return new VsDocumentMarkupDevTen((VsDocumentWhidbey)document, myVsEditorAdaptersFactoryService, myHighlightingAttributeRegistry, myLocks, myProductNameAndVersion);
            }

            return base.CreateMarkupModel(document);
        }
    }
}
