using JetBrains.Annotations;

namespace JetBrains.DocumentModel.Transactions
{
  /// <summary>A group of document edits made by one command, possibly nested in another.</summary>
  public class DocumentTransaction
  {
    public DocumentTransaction([NotNull] string commandName, [CanBeNull] DocumentTransaction parentTransaction)
    {
      CommandName = commandName;
      ParentTransaction = parentTransaction;
    }

    [NotNull]
    public string CommandName { get; private set; }

    [CanBeNull]
    public DocumentTransaction ParentTransaction { get; private set; }

    /// <summary>Set while the transaction's edits are being committed.</summary>
    public bool IsCommitting { get; protected set; }

    /// <summary>Set while the transaction's edits are being undone.</summary>
    public bool IsRollingBack { get; protected set; }
  }
}
