/*
 * Receives transaction actions registered as new changes.
 */
namespace JetBrains.ProjectModel {
	public interface IProjectModelTransactionHandler {
		void RegisterNewChange(ITransactionAction transactionAction);
	}
}
