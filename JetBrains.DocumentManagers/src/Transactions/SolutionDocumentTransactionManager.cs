using JetBrains.DocumentModel.Transactions;
using JetBrains.ProjectModel;

namespace JetBrains.DocumentManagers.Transactions
{
  /// <summary>The document transactions of a solution: the documents of its project files are made with it.</summary>
  [SolutionComponent]
  public class SolutionDocumentTransactionManager : DocumentTransactionManager
  {
  }
}
