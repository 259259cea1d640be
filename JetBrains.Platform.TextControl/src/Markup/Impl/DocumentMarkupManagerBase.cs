/*
 * Hands out one markup model per document. It creates the model on the first request and stores it
 * in the document's own data under a fixed key, so later calls return the same instance.
 */
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace JetBrains.TextControl.Markup.Impl
{
  [ShellComponent]
  public class DocumentMarkupManagerBase : IDocumentMarkupManager
  {
    public IShellLocks Locks
    {
      get
      {
        return myLocks;
      }
    }

    private readonly IShellLocks myLocks;
    private readonly IHighlightingAttributeRegistry myHighlightingAttributeRegistry;

    public DocumentMarkupManagerBase(IShellLocks locks, IHighlightingAttributeRegistry highlightingAttributeRegistry)
    {
      myLocks = locks;
      myHighlightingAttributeRegistry = highlightingAttributeRegistry;
    }

    /// <summary>
    /// An overridable factory; GetMarkupModel calls it only when the document has no markup model
    /// stored yet.
    /// </summary>
    protected virtual IDocumentMarkup CreateMarkupModel(IDocument document)
    {
      return new StandaloneMarkupModel(document, myLocks, myHighlightingAttributeRegistry);
    }

    public virtual IDocumentMarkup GetMarkupModel(IDocument document)
    {
      var markupModel = document.GetData(MarkupModelKeyInDocumentBag);
      if (markupModel == null)
      {
        markupModel = CreateMarkupModel(document);
        document.PutData(MarkupModelKeyInDocumentBag, markupModel);
      }

      return markupModel;
    }

    /// <summary>
    /// The key is static, so a manager finds a model that any other manager has already stored on
    /// the document and returns it instead of creating one.
    /// </summary>
    protected static readonly Key<IDocumentMarkup> MarkupModelKeyInDocumentBag = new Key<IDocumentMarkup>("MARKUP");
  }
}
