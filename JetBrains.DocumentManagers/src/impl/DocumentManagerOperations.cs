using JetBrains.Annotations;
using JetBrains.DocumentModel;

namespace JetBrains.DocumentManagers.impl
{
  /// <summary>Saving the documents of project files and reading their files again.</summary>
  public abstract class DocumentManagerOperations
  {
    /// <summary>Writes the document's text to its project file.</summary>
    public abstract void SaveDocument([NotNull] IDocument document);

    /// <summary>Writes the document after the project model changed it (e.g. an item was added by editing its text).</summary>
    public abstract void SaveDocumentAfterModification([NotNull] IDocument document);

    /// <summary>Takes the text of the document's file into the document.</summary>
    public abstract void SynchronizeDocumentContentsWithFile([NotNull] IDocument document);
  }
}
