using JetBrains.Annotations;

namespace JetBrains.DocumentModel.Transactions
{
  /// <summary>
  /// Keeps the document transaction in progress, if any, for the documents created with it; while
  /// a transaction is open and not committing, readers of derived data (markup) hold off.
  /// </summary>
  public class DocumentTransactionManager
  {
    [CanBeNull]
    public DocumentTransaction CurrentTransaction { get; protected set; }
  }
}
