/*
 * Queried with a solution when closing it; answers with a boolean.
 */
namespace JetBrains.ProjectModel {
	public interface IQuerySolutionCloseHandler {
		bool QuerySolutionClose(ISolution solution);
	}
}
