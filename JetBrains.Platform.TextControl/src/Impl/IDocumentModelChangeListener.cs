using JetBrains.DocumentModel;
using JetBrains.TextControl.Data;

namespace JetBrains.TextControl.Impl
{
  /// <summary>
  /// Receives changes of the document that affect document view layout.
  /// </summary>
  public interface IDocumentModelChangeListener
  {
    /// <summary>
    /// Called before the edit, while ranges still match the old text.
    /// </summary>
    void BeforeDocumentChange(DocumentChange args);
    /// <summary>
    /// Called after the edit with the row model changes it caused.
    /// </summary>
    void OnDocumentChange(DocumentChange change, RowModelChangeInfo args);
    
  }
}
