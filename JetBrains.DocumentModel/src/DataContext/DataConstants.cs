using JetBrains.Application.DataContext;

namespace JetBrains.DocumentModel.DataContext
{
  /// <summary>
  /// Well-known data constants of the document model: the document of a context, an offset in it
  /// and a selected range of it.
  /// </summary>
  public static class DataConstants
  {
    public static readonly DataConstant<IDocument> DOCUMENT = new DataConstant<IDocument>("Document");

    public static readonly DataConstant<DocumentOffset> DOCUMENT_OFFSET = new DataConstant<DocumentOffset>("DocumentOffset");

    public static readonly DataConstant<DocumentSelection> DOCUMENT_SELECTION = new DataConstant<DocumentSelection>("DocumentSelection");
  }
}
