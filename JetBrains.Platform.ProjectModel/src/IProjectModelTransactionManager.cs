/*
 * Holds the current transaction handler, set through one method and read through the property.
 */
namespace JetBrains.ProjectModel {
  public interface IProjectModelTransactionManager {
    void SetCurrentTransactionHandler(IProjectModelTransactionHandler transactionHandler);
    IProjectModelTransactionHandler CurrentTransactionHandler { get; }
  }
}
