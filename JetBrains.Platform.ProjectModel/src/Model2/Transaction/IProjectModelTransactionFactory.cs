using JetBrains.Application;
using JetBrains.Application.Progress;

namespace JetBrains.ProjectModel.Model2.Transaction
{
  /// <summary>
  /// The solution component that opens project model transactions.
  /// </summary>
  public interface IProjectModelTransactionFactory
  {
    IProjectModelTransactionCookie CreateTransactionCookie(DefaultAction defaultAction, string commandName,
      IUndoRedoHandler handler, bool optimizeChangesOnCommit, IProgressIndicator pi);
  }
}
