/*
 * Shows a project item, which may be null, in the solution explorer and applies collapse requests.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ProjectModel {
	public interface ISolutionExplorer {
		bool ShowInSolutionExplorer([CanBeNull] IProjectItem projectItem, bool activate);
    bool CollapseInSolutionExplorer(IEnumerable<CollapseRequest> collapseRequests);
	}
}
